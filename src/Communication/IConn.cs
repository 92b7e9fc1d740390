/*
 * Empty base class that SerialConn extends as its connection type.
 */
namespace Communication {
    public class IConn { }
}
