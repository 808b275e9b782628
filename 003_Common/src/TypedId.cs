/*
 * Wraps an int ID tagged with a type parameter so IDs of different kinds are distinct types; it
 * converts to int implicitly, from int or uint explicitly, and compares by value.
 */
namespace Common
{
    internal struct TypedId<T>
    {
        public TypedId(int aValue)
        {
            myValue = aValue;
        }

        public static implicit operator int(TypedId<T> anID)
        {
            return anID.myValue;
        }

        public static explicit operator TypedId<T>(int aValue)
        {
            return new TypedId<T>(aValue);
        }

        public static explicit operator TypedId<T>(uint aValue)
        {
            // In an unchecked context a uint above int.MaxValue wraps, so 4294967295 becomes -1.
            return new TypedId<T>((int)aValue);
        }

        public static bool operator ==(TypedId<T> aFirst, TypedId<T> aSecond)
        {
            return aFirst.myValue == aSecond.myValue;
        }

        public static bool operator !=(TypedId<T> aFirst, TypedId<T> aSecond)
        {
            return aFirst.myValue != aSecond.myValue;
        }

        readonly int myValue;
    }
}
