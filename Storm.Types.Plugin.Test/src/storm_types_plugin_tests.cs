/*
 * Defines metadata and result types for tests: an attribute that tags an item with a test kind
 * from the TypeOfTest enum and a free-text description, and a result object pairing a pass flag
 * with a message. Both classes take their values in the constructor and expose them through
 * getter-only properties.
 */
namespace Storm.Types.Plugin.Test
{
    using System;
    using Microsoft.FSharp.Core;

    [Serializable, CompilationMapping(SourceConstructFlags.ObjectType)]
    public class StormTestAttribute : Attribute
    {
        /// <summary>
        /// Internal, so code in the same assembly can still change this after construction.
        /// </summary>
        internal TypeOfTest testingType;
        internal string description;
        /// <summary>
        /// Stores both arguments as given, with no check; a null description is kept as null.
        /// </summary>
        public StormTestAttribute(TypeOfTest typ, string desc)
        {
            global::Storm.Types.Plugin.Test.StormTestAttribute self = this;
            self.testingType = typ;
            self.description = desc;
        }
        public string Description
        {
            get
            {
                return this.description;
            }
        }
        public TypeOfTest TestingType
        {
            get
            {
                return this.testingType;
            }
        }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.ObjectType)]
    public class TestResult
    {
        internal bool result;
        internal string message;
        /// <summary>
        /// Takes the flag and message unchecked; a null message is returned unchanged by Message.
        /// </summary>
        public TestResult(bool stat, string msg)
        {
            global::Storm.Types.Plugin.Test.TestResult self = this;
            self.result = stat;
            self.message = msg;
        }
        public bool Result
        {
            get
            {
                return this.result;
            }
        }
        public string Message
        {
            get
            {
                return this.message;
            }
        }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.ObjectType)]
    public enum TypeOfTest
    {
        /// <summary>
        /// Explicit values fix the numbering, so a stored or cast number keeps its meaning when
        /// members are reordered.
        /// </summary>
        Functional = 0,
        Load = 1,
        Stress = 2,
    }
}
