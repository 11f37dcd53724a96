using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The club sub-master rights the club window checks, as the grade bits the server sends.</summary>
    public enum ClubAuthority : uint
    {
        /// <summary>Taking members in; its holder is the deputy shown beside the master.</summary>
        JoinOnline = RanClubClient.AuthJoin,
        MemberDel = RanClubClient.AuthKick,
        Notice = RanClubClient.AuthNotice,
        MarkEdit = RanClubClient.AuthMark,
    }
}
