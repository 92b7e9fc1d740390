/*
 * Win32 status codes; ERROR_SUCCESS and NO_ERROR share zero.
 */
namespace NativeApi
{
    public static class WinError
    {
        public const int ERROR_SUCCESS = 0;
        public const int NO_ERROR = 0;
        public const int ERROR_NO_MORE_ITEMS = 259;
    }
}
