/*
 * Copies a double matrix element by element into a new dense float matrix of the same size; each
 * value is cast, so precision drops, and values beyond the float range become infinity.
 */
using MathNet.Numerics.LinearAlgebra;

namespace FenneVel.Generic
{
    public class FloatType
    {
        public static Matrix<float> ConvertMatrixToFloat(Matrix<double> matrixDouble)
        {
            Matrix<float> matrixFloat = Matrix<float>.Build.Dense(matrixDouble.RowCount, matrixDouble.ColumnCount);
            for (int i = 0; i < matrixDouble.RowCount; i++)
            {
                for (int j = 0; j < matrixDouble.ColumnCount; j++)
                {
                    matrixFloat[i, j] = (float)matrixDouble[i, j];
                }
            }
            return matrixFloat;

        }
    }
}
