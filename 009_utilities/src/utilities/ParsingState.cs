/*
 * Parse states numbered 0 to 5 in declaration order, from Header to Signer.
 */
namespace utilities
{
    internal enum ParsingState
    {
        Header = 0,
        PublishedName,
        PkgProvider,
        Class,
        DriverDateVersion,
        Signer
    }
}
