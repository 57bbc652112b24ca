// A part of the composite key: a password or a key file.
namespace KeePassLib.Keys
{
    public interface IUserKey
    {
        /// <summary>The 32 bytes this key adds to the composite key.</summary>
        byte[] KeyData { get; }
    }
}
