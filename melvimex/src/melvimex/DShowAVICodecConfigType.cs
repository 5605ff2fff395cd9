/*
 * A kind of AVI codec configuration, declared with no members.
 */
namespace melvimex
{
    public enum DShowAVICodecConfigType
    {
    }
}
