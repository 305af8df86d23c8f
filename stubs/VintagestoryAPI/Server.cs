// Stand-in for the game's Vintagestory.API.Server: only what the mod and the host part call.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public interface IServerPlayer : IPlayer
{
    void SendMessage(int groupId, string message, EnumChatType chatType);
    void SendIngameError(string code, string message);
}
