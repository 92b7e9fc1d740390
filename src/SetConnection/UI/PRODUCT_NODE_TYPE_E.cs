/*
 * Enumerates cradle product kinds, with UNKNOWN as the zero default.
 */
using System.Windows.Forms;

namespace SetConnection.UI
{
    public enum PRODUCT_NODE_TYPE_E
    {
        UNKNOWN = 0,
        CRADLE_3656,
        CRADLE_3610,
        CRADLE_256X,
    }
}
