namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// A rows x columns table addressed as m[row][column].
    /// </summary>
    public class Matrix<T>
    {
        private readonly T[][] _rows;

        public Matrix(int rows, int columns)
        {
            _rows = new T[rows][];
            for (int i = 0; i < rows; i++)
                _rows[i] = new T[columns];
        }

        public int Rows => _rows.Length;

        public T[] this[int row] => _rows[row];
    }
}
