/*
 * Turns a byte array into ASCII text, and turns null into an empty string.
 */
using System.Text;

namespace BaxiAgentService.Miscellaneous
{
    public static class Misc
    {
        public static string BytesToString(byte[] bytes)
        {
            return bytes == null ? "" : Encoding.ASCII.GetString(bytes);
        }
    }
}
