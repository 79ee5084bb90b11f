using System.ComponentModel;
using System.Windows.Forms;

namespace W7CallerID
{
    /// <summary>
    /// The grids' picture column: a caller without a picture shows an empty cell. (Mono's image
    /// cell hands a null value to the image converter, which throws while the grid paints.)
    /// </summary>
    public class PictureColumn : DataGridViewImageColumn
    {
        public PictureColumn()
        {
            CellTemplate = new PictureCell();
        }

        private class PictureCell : DataGridViewImageCell
        {
            protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
            {
                return value == null ? null : base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);
            }
        }
    }
}
