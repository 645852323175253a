// Stand-in for Steamworks.NET's SteamInput: it starts, and no controller is ever connected through it.
namespace Steamworks
{
    public static class SteamInput
    {
        public static bool Init(bool bExplicitlyCallRunFrame) => true;

        public static bool Shutdown() => true;

        /// <summary>A zero handle: no controller at any index.</summary>
        public static InputHandle_t GetControllerForGamepadIndex(int nIndex) => new InputHandle_t(0);

        public static ESteamInputType GetInputTypeForHandle(InputHandle_t inputHandle) => ESteamInputType.k_ESteamInputType_Unknown;
    }
}
