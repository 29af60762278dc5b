/*
 * Four-string material reference; used as a dictionary key, it compares by reference.
 */
namespace Melrezo.Gateway.DotNetInterface
{
    public class MicMaterialReference
    {
        public string ServerId;
        public string DbKey;
        public string MatId;
        public string Versions;
    }
}
