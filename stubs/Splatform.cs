// Stand-in for the game's platform layer (Splatform): a platform user's identity.
namespace Splatform
{
    public struct PlatformUserID
    {
        public static readonly PlatformUserID None = default(PlatformUserID);
        private readonly string _id;

        public PlatformUserID(string id) { _id = id; }
        public bool IsValid => !string.IsNullOrEmpty(_id);
        public override string ToString() => _id ?? string.Empty;
    }
}
