/*
 * A non-generic factory lets callers write From(x), so the compiler infers T.
 */
namespace Storm.Layout {
    public static class PrimitiveValue {
        public static PrimitiveValue<T> From<T>(T t) {
            return new PrimitiveValue<T>(t);
        }
    }
}
