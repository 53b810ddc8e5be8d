/*
 * Lists the four HTTP methods with fixed numbers zero through three.
 */
namespace ValleMex.Utils
{
    public enum HttpVerb
    {
        GET = 0,
        POST = 1,
        PUT = 2,
        DELETE = 3
    }
}
