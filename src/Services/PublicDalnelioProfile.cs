/*
 * Record types for public profiles and friend requests.
 */
namespace LanveZa.BridaLio.Services {
 public sealed record PublicDalnelioProfile(string Uid,string Handle,string DisplayName,string Bio,string AvatarData,string Cpu,string Gpu,string Ram,string ActiveProfile,bool Discoverable,string PublicId="");
 public sealed record FriendRequestInfo(string Id,string SenderUid,string SenderName,string Status);
}
