using QuadeRex.Authentication;
using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// System sounds
    /// </summary>
    public enum Sounds
    {
        /// <summary>
        /// No sound
        /// </summary>
        [DisplayNameEx("None")]
        None,
        /// <summary>
        /// Beep 1
        /// </summary>
        [DisplayNameEx("Beep 1")]
        Beep1,
        /// <summary>
        /// Beep 2
        /// </summary>
        [DisplayNameEx("Beep 2")]
        Beep2,
        /// <summary>
        /// Beep 3
        /// </summary>
        [DisplayNameEx("Beep 3")]
        Beep3,
        /// <summary>
        /// Buzz
        /// </summary>
        [DisplayNameEx("Buzz")]
        Buzz,
        /// <summary>
        /// Car Horn
        /// </summary>
        [DisplayNameEx("Car Horn")]
        CarHorn,
        /// <summary>
        /// Cash Register
        /// </summary>
        [DisplayNameEx("Cash Register")]
        CashRegister,
        /// <summary>
        /// Drum
        /// </summary>
        [DisplayNameEx("Drum")]
        Drum,
        /// <summary>
        /// Frog
        /// </summary>
        [DisplayNameEx("Frog")]
        Frog,
        /// <summary>
        /// Hey
        /// </summary>
        [DisplayNameEx("Hey")]
        Hey,
        /// <summary>
        /// Meow
        /// </summary>
        [DisplayNameEx("Meow")]
        Meow,
        /// <summary>
        /// Metal1
        /// </summary>
        [DisplayNameEx("Metal 1")]
        Metal1,
        /// <summary>
        /// Metal2
        /// </summary>
        [DisplayNameEx("Metal 2")]
        Metal2,
        /// <summary>
        /// Metal3
        /// </summary>
        [DisplayNameEx("Metal 3")]
        Metal3,
        /// <summary>
        /// Pop
        /// </summary>
        [DisplayNameEx("Pop")]
        Pop,
        /// <summary>
        /// Switch
        /// </summary>
        [DisplayNameEx("Switch")]
        Switch,
    }

   
}
