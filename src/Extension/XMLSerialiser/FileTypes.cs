/*
 * Lists the two storage formats, XML and binary, for serialised data.
 */
namespace Extension.XMLSerialiser
{
    public enum FileTypes
    {
        XML = 0,
        BINARY = 1
    }
}
