/*
 * Extension methods for testing ModifierKeys, Key and KeyEventArgs. Has needs every tested flag,
 * HasAny at least one, Is an exact match: with Ctrl and Shift held, Has Ctrl is true and Is Ctrl
 * is false. A null KeyEventArgs gives false.
 */
using System.Windows.Input;

namespace Ellevo.Presentation
{
    public static class KeyboardHelpers
    {
        public static bool Has(this ModifierKeys keys, ModifierKeys testKeys)
            => (keys & testKeys) == testKeys;

        public static bool Is(this ModifierKeys keys, ModifierKeys testKeys)
            => keys == testKeys;

        public static bool HasAny(this ModifierKeys keys, ModifierKeys testKeys)
            => (keys & testKeys) != 0;

        public static bool Is(this Key thisKey, Key key)
            => thisKey == key;

        public static bool IsKey(this KeyEventArgs args, Key key)
            => args != null
            && args.Key.Is(key);

        /// <summary>
        /// The modifiers are compared with the current Keyboard.Modifiers, not taken from args.
        /// </summary>
        public static bool IsKey(this KeyEventArgs args, ModifierKeys modifiers, Key key)
            => args != null
            && args.Key.Is(modifiers, key);

        /// <summary>
        /// While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        /// </summary>
        public static bool IsSystemKey(this KeyEventArgs args, Key systemKey)
            => args != null
            && args.Key == Key.System
            && args.SystemKey == systemKey;

        public static bool IsAny(this Key thisKey, Key key1, Key key2)
            => thisKey == key1
            || thisKey == key2;

        public static bool IsAny(this Key thisKey, Key key1, Key key2, Key key3)
            => thisKey == key1
            || thisKey == key2
            || thisKey == key3;

        public static bool IsAny(this Key thisKey, Key key1, Key key2, Key key3, params Key[] additionalKeys)
        {
            if (thisKey == key1
                || thisKey == key2
                || thisKey == key3)
                return true;

            for (int i = 0; i < additionalKeys.Length; i++)
            {
                if (thisKey == additionalKeys[i])
                    return true;
            }

            return false;
        }

        public static bool Is(this Key thisKey, ModifierKeys modifiers, Key key)
            => thisKey == key
            && Keyboard.Modifiers == modifiers;

        /// <summary>
        /// Checks the live keyboard state; every key must be down, order is ignored and an empty
        /// list gives true.
        /// </summary>
        public static bool IsKeyComboDown(params Key[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
                if (!Keyboard.IsKeyDown(keys[i]))
                    return false;

            return true;
        }
    }
}
