// Stand-in for UnityEngine.Matrix4x4: the GUI transform matrix (GUI.matrix) that the game saves and restores.
namespace UnityEngine
{
    /// <summary>
    /// Sixteen float fields named by row and column; the product copies both operands into
    /// row-major arrays and sums row by column, and identity sets only the diagonal.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] left = a.ToArray();
            float[] right = b.ToArray();
            float[] product = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += left[row * 4 + k] * right[k * 4 + column];
                    }
                    product[row * 4 + column] = sum;
                }
            }
            return new Matrix4x4
            {
                m00 = product[0], m01 = product[1], m02 = product[2], m03 = product[3],
                m10 = product[4], m11 = product[5], m12 = product[6], m13 = product[7],
                m20 = product[8], m21 = product[9], m22 = product[10], m23 = product[11],
                m30 = product[12], m31 = product[13], m32 = product[14], m33 = product[15]
            };
        }

        private float[] ToArray()
        {
            return new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }
    }
}
