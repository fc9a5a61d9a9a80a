// Stand-in for Unity: Matrix4x4 (keeps only what lossyScale needs).
namespace UnityEngine
{
    public struct Matrix4x4
    {
        Vector3 _column0;
        Vector3 _column1;
        Vector3 _column2;

        /// <summary>
        /// pos is dropped here, whereas Unity's TRS stores it as the matrix translation.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4
        {
            _column0 = q * Vector3.right * s.x,
            _column1 = q * Vector3.up * s.y,
            _column2 = q * Vector3.forward * s.z
        };

        public Vector3 lossyScale => new Vector3(_column0.magnitude, _column1.magnitude, _column2.magnitude);
    }
}
