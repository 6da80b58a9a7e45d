// Stand-in for Unity.Collections.NativeArray<T>.CopyFrom: fills the array from a managed one of the same length.
namespace Unity.Collections
{
    public partial struct NativeArray<T>
    {
        public void CopyFrom(T[] array)
        {
            if (array.Length != Length) throw new System.ArgumentException("the arrays differ in length");
            for (int i = 0; i < array.Length; i++) this[i] = array[i];
        }
    }
}
