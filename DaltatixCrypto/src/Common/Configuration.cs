/*
 * Declares an empty class with no modifier, so it is internal to this assembly.
 */
namespace Daltatix.Crypto.Common
{
    class Configuration
    {
    }
}
