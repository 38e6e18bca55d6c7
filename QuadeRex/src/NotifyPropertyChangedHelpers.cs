/*
 * Extension helpers for subscribing to PropertyChanged, for comparing PropertyChangedEventArgs
 * with property names, and for raising the event. Subscription comes in two forms: the
 * Add/Remove...Handler methods pass the target through ThrowIfNull first, while the Safe...
 * methods skip a null target and return false. The matching methods treat a null name, and in
 * several overloads an empty name, as "every property changed". The raising methods reuse the
 * shared AllPropertiesChangedArgs instance for that case, and the three static args instances are
 * the only state kept.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using QuadeRex.Diagnostics;

namespace QuadeRex
{
    public static class NotifyPropertyChangedHelpers
    {
        #region Component lifetime management

        /// <summary>
        /// Attach PropertyChanged event handler.
        /// An alternative to direct += "PropertyChanged"; allows for simple debug breakpoint set when handler added.
        /// </summary>
        public static void AddPropertyChangedHandler
        (
            this INotifyPropertyChanged target,
            PropertyChangedEventHandler handler
        )
        {
            target.ThrowIfNull(nameof(target));

            target.PropertyChanged += handler;
        }

        /// <summary>
        /// Returns whether the handler was attached; a null target is skipped, so a possibly unset
        /// object can be passed without checking.
        /// </summary>
        public static bool SafeAddHandler
        (
            this INotifyPropertyChanged target,
            PropertyChangedEventHandler handler
        )
        {
            if (target == null)
                return false;

            target.PropertyChanged += handler;
            return true;
        }

        /// <summary>
        /// Detach PropertyChanged event handler.
        /// An alternative to direct -= "PropertyChanged"; allows for simple debug breakpoint set when handler removed.
        /// </summary>
        public static void RemovePropertyChangedHandler
        (
            this INotifyPropertyChanged target,
            PropertyChangedEventHandler handler
        )
        {
            target.ThrowIfNull(nameof(target));

            target.PropertyChanged -= handler;
        }

        /// <summary>
        /// True only says the target was non-null and -= ran, not that the handler had been
        /// subscribed before.
        /// </summary>
        public static bool SafeRemoveHandler
        (
            this INotifyPropertyChanged target,
            PropertyChangedEventHandler handler
        )
        {
            if (target == null)
                return false;

            target.PropertyChanged -= handler;
            return true;
        }

        /// <summary>
        /// The target is checked before the condition, so a null target reaches ThrowIfNull even
        /// when condition is false; the result tells whether the handler was attached.
        /// </summary>
        public static bool AddPropertyChangedHandlerIf
        (
            this INotifyPropertyChanged target,
            bool condition,
            PropertyChangedEventHandler handler
        )
        {
            target.ThrowIfNull(nameof(target));

            if (condition)
            {
                target.PropertyChanged += handler;
                return true;
            }

            return false;
        }

        /// <summary>
        /// False for a null target or a false condition, with no subscription made; for example, a
        /// set target with condition false returns false.
        /// </summary>
        public static bool SafeAddHandlerIf
        (
            this INotifyPropertyChanged target,
            bool condition,
            PropertyChangedEventHandler handler
        )
        {
            if (target == null || !condition)
                return false;

            target.PropertyChanged += handler;
            return true;
        }

        /// <summary>
        /// Same order as AddPropertyChangedHandlerIf: the target check comes first, and the result
        /// says whether -= ran.
        /// </summary>
        public static bool RemovePropertyChangedHandlerIf
        (
            this INotifyPropertyChanged target,
            bool condition,
            PropertyChangedEventHandler handler
        )
        {
            target.ThrowIfNull(nameof(target));

            if (condition)
            {
                target.PropertyChanged -= handler;
                return true;
            }

            return false;
        }

        public static bool SafeRemoveHandlerIf
        (
            this INotifyPropertyChanged target,
            bool condition,
            PropertyChangedEventHandler handler
        )
        {
            if (target == null || !condition)
                return false;

            target.PropertyChanged -= handler;
            return true;
        }

        #endregion

        #region PropertyChangedEventArgs extensions

        /// <summary>
        /// Checks run in order: same instance, then either side counting as "all properties", then
        /// exact name comparison. Because allowNullArgs is passed as true, a null args or other
        /// matches anything. An empty name matches anything whatever the flag, and
        /// nullPropertyNameMatches only decides null names. For example, "Name" against "" gives
        /// true, while "Name" against "Age" reaches string.Equals and gives false.
        /// </summary>
        public static bool MatchesWith
        (
            this PropertyChangedEventArgs args,
            PropertyChangedEventArgs other,
            bool nullPropertyNameMatches = true
        )
        {
            if (ReferenceEquals(args, other))
                return true;

            if (IsAllPropertiesArgs(args, true, nullPropertyNameMatches))
                return true;

            if (IsAllPropertiesArgs(other, true, nullPropertyNameMatches))
                return true;

            return string.Equals(args.PropertyName, other.PropertyName);
        }

        /// <summary>
        /// With the flag set, a null on either side matches. Otherwise null equals only null
        /// through string.Equals, and an empty string is not treated as "all" here.
        /// </summary>
        public static bool IsMatch
        (
            string propertyName1,
            string propertyName2,
            bool nullPropertyNameMatches = true
        )
        {
            if (nullPropertyNameMatches)
            {
                if (propertyName1 == null || propertyName2 == null)
                    return true;
            }

            return string.Equals(propertyName1, propertyName2);
        }

        /// <summary>
        /// A null args matches only a null name, whatever the flag. With the flag set, a null name
        /// on either side matches. An empty args name is compared as a plain string, so "" against
        /// "Name" is false.
        /// </summary>
        public static bool MatchesWith
        (
            this PropertyChangedEventArgs args,
            string propertyName,
            bool nullPropertyNameMatches = true
        )
        {
            if (args == null)
                return propertyName == null;

            if (nullPropertyNameMatches && (args.PropertyName == null || propertyName == null))
                return true;

            return string.Equals(args.PropertyName, propertyName);
        }

        /// <summary>
        /// A null args or a null PropertyName returns true before the list is read, even when the
        /// list is empty. An empty name is compared like any other string.
        /// </summary>
        public static bool MatchesWithAny
        (
            this PropertyChangedEventArgs args,
            params string[] propertyNames
        )
        {
            var argName = args?.PropertyName;

            if (argName == null) // event to whole object, simplifies processing in derived classes
                return true;

            if (propertyNames == null || propertyNames.Length == 0)
                return false;

            for (var i = 0; i < propertyNames.Length; ++i)
            {
                if (string.Equals(argName, propertyNames[i]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same null shortcut as MatchesWithAny. Otherwise the result is true only when
        /// every listed name equals argName, and the loop never stops early: "A" against ("A","A")
        /// gives true, while "A" against ("A","B") gives false.
        /// </summary>
        public static bool MatchesWithAll
        (
            this PropertyChangedEventArgs args,
            params string[] propertyNames
        )
        {
            var argName = args?.PropertyName;

            if (argName == null) // event to whole object, simplifies processing in derived classes
                return true;

            if (propertyNames == null || propertyNames.Length == 0)
                return false;

            var result = true;
            
            for (var i = 0; i < propertyNames.Length; ++i)
            {
                result &= string.Equals(argName, propertyNames[i]);
            }

            return result;
        }

        /// <summary>
        /// Compares with the descriptor's Name, and a null descriptor counts as a null name. So a
        /// null args matches only a null descriptor, and with nullMatches set a null descriptor
        /// matches any args.
        /// </summary>
        public static bool MatchesWith
        (
            this PropertyChangedEventArgs args,
            PropertyDescriptor propertyDescriptor,
            bool nullMatches = true
        )
        {
            var tmp = propertyDescriptor?.Name;

            if (args == null)
                return tmp == null;

            if (nullMatches && (args.PropertyName == null || tmp == null))
                return true;

            return string.Equals(args.PropertyName, tmp);
        }

        /// <summary>
        /// A null name yields the caller's flag. Otherwise the result is true only for an empty
        /// string, since Length is never negative.
        /// </summary>
        private static bool IsAllProperties
        (
            this PropertyChangedEventArgs args,
            bool allowNullPropertyName
        )
        {
            if (args.PropertyName == null)
                return allowNullPropertyName;

            return args.PropertyName.Length <= 0;
        }

        /// <summary>
        /// By default a null args is not "all", while null and empty names are. Setting
        /// allowEmptyPropertyName to false rejects "" before IsAllProperties could accept it: args
        /// with "" gives false, and args with a null name and default flags gives true.
        /// </summary>
        public static bool IsAllPropertiesArgs
        (
            this PropertyChangedEventArgs args,
            bool allowNullArgs = false,
            bool allowNullPropertyName = true,
            bool allowEmptyPropertyName = true
        )
        {
            if (args == null)
                return allowNullArgs;

            if (!allowEmptyPropertyName && args.PropertyName?.Length == 0)
                return false;

            return IsAllProperties(args, allowNullPropertyName);
        }

        #endregion

        #region Type-safe PropertyChanged 

        /// <summary>
        /// One shared instance with a null name, reused by TryRaise, RaiseAllPropertiesChanged,
        /// MakeArgs and FirePropertyChanged so no args object is allocated per notification;
        /// sharing works because PropertyName is read-only.
        /// </summary>
        public static readonly PropertyChangedEventArgs AllPropertiesChangedArgs = new PropertyChangedEventArgs(null);

        /// <summary>
        /// "Item[]" and "Count" are the names that collection notifications use by convention for
        /// the indexer and the element count.
        /// </summary>
        public static readonly PropertyChangedEventArgs ItemIndexerPropertyArgs = new PropertyChangedEventArgs("Item[]");

        public static readonly PropertyChangedEventArgs CollectionCountPropertyArgs = new PropertyChangedEventArgs("Count");

        /// <summary>
        /// Builds a new args object from the reflected property's name on each call.
        /// </summary>
        public static PropertyChangedEventArgs ToPropertyArgs
        (
            this PropertyInfo propertyInfo
        )
        {
            return new PropertyChangedEventArgs(propertyInfo.Name);
        }

        /// <summary>
        /// A missing args is replaced by AllPropertiesChangedArgs, and the result says whether a
        /// handler was invoked. The sender check runs before the handler check, so a null sender
        /// reaches ThrowIfNull even when there are no subscribers.
        /// </summary>
        public static bool TryRaise
        (
            this PropertyChangedEventHandler handler,
            object sender,
            PropertyChangedEventArgs args = null
        )
        {
            sender.ThrowIfNull(nameof(sender));

            if (handler != null)
            {
                handler.Invoke(sender, args ?? AllPropertiesChangedArgs);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike MakeArgs, a null or empty name is wrapped as given in a fresh args object.
        /// </summary>
        public static void Raise(this PropertyChangedEventHandler handler, object sender, string propertyName)
        {
            sender.ThrowIfNull(nameof(sender));

            if (handler != null)
            {
                handler.Invoke(sender, new PropertyChangedEventArgs(propertyName));
            }
        }

        public static void RaiseAllPropertiesChanged(this PropertyChangedEventHandler handler, object sender)
        {
            sender.ThrowIfNull(nameof(sender));

            if (handler != null)
            {
                handler.Invoke(sender, AllPropertiesChangedArgs);
            }
        }

        /// <summary>
        /// Goes through MakeArgs, so a null or empty name becomes the shared all-properties args;
        /// unlike Raise, the sender is not checked.
        /// </summary>
        public static void Invoke
        (
            this PropertyChangedEventHandler handler,
            object sender,
            string propertyName
        )
        {
            handler.Invoke(sender, MakeArgs(propertyName));
        }

        /// <summary>
        /// Raises an all-properties change with the target as sender, and does nothing when call is
        /// null.
        /// </summary>
        [Obsolete("This method is deprecated by introduction of the null propagating operator. Use \"PropertyChanged?.RaiseAllPropertiesChanged(...)\" call instead.")]
        public static void FirePropertyChanged
        (
            this INotifyPropertyChanged sender,
            PropertyChangedEventHandler call
        )
        {
            if (call != null)
                call(sender, AllPropertiesChangedArgs);
        }

        [Obsolete("This method is deprecated by introduction of the null propagating operator. Use \"CollectionChanged?.Invoke(...)\" call instead.")]
        public static void FirePropertyChanged
        (
            this INotifyPropertyChanged sender,
            PropertyChangedEventHandler call,
            PropertyChangedEventArgs args
        )
        {
            if (call != null)
                call(sender, args);
        }

        [Obsolete("This method is deprecated by introduction of the null propagating operator. Use \"CollectionChanged?.Invoke(*, new PropertyChangedEventArgs(...))\" call instead.")]
        public static void FirePropertyChanged
        (
            this INotifyPropertyChanged sender,
            PropertyChangedEventHandler call,
            string propertyName
        )
        {
            if (call != null)
                call(sender, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A null or "" name returns the shared AllPropertiesChangedArgs, while "Name" returns a
        /// new args object.
        /// </summary>
        public static PropertyChangedEventArgs MakeArgs(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return AllPropertiesChangedArgs;

            return new PropertyChangedEventArgs(propertyName);
        }

        #endregion
    }
}
