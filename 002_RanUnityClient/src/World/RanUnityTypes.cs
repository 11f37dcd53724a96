using System;

namespace RanUnityClient.World
{

    // ext field flag (bit)
    [Flags]
    public enum RanChatType
    {
        /// <summary>
        /// No is zero, so HasFlag(No) is always true. Test for "no channel" by comparing with No.
        /// </summary>
        No = 0,
        Normal = 1,
        Private = 2,
        // (msg only) private to a specific person, [].
        Party = 4,
        Master=8,
        Guild=16,
        Alliance=32,
        Area=64,
        PartyRecruit=128,
        ToAll=256,
        Faction=512,
        /// <summary>
        /// System is the highest bit. All (2047 = 2^11 - 1) sets every bit from 1 to 1024, so a
        /// channel added above 1024 must also raise All.
        /// </summary>
        System = 1024,
        //(msg only) System Message, no text, data from server is a message code, for system logs text will be generated accordingly.
        All = 2047
    };
    /// <summary>
    /// These are plain codes, not bit flags, and their numbers differ from RanChatType. Map between
    /// the two names one by one rather than by casting.
    /// </summary>
    public enum RanChatNet
    {
        Global = 1, // (msg only) ToAll vs. ToMe? Who is able to see this message. CHAT_FLAG_TO_ALL
        Normal = 2, // (msg only) Normal Text. Speak, normal conversation with people around. CHAT_FLAG_NORMAL
        Party = 3,//(msg only) Party Chat. CHAT_FLAG_PARTY
        Private = 4,// (msg only) Private Chat. CHAT_FLAG_PRIVATE
        Guild = 5,// TP: Club Chat. CHAT_FLAG_GUILD
        LoudSpeaker = 6,// (msg only) 拡声器. CHAT_FLAG_LOD_SPEAKER
        Alliance=7,        // (msg only) 동맹 chat. CHAT_FLAG_ALLIANCE
        Regional=8,// TP: Area chat. CHAT_FLAG_AREA
        CtrlGlobal=9,
        CtrlGlobal2=10,
        // 클라이언트에의 통보전용
        Master=1001,         // (msg only) CHAT_FLAG_MASTER
        Area=1002,             // (msg only) CHAT_FLAG_AREA_CTF
        PartyRecruit=1003,     // (msg only) CHAT_FLAG_PARTYRECRUIT_STRKICKER
        Faction=1004,         // (msg only)//진영 말머리 있는 글
        GmFlag=256//(msg only) 관리자 명령
    };
    public enum RanChatLang : byte
    {
        Any = 0,
        Thai = 1,
        Latin = 2
    };
    /// <summary>
    /// Members are implicit consecutive indices from zero. Add new counters just before Count so
    /// existing indices keep their values.
    /// </summary>
    public enum RanCounter
    {
        LazyReq = 0,//lazy spawn requests
        LazyMiss,//misses
        LazyEvict,//evictions
        LazyEvictMB,//evict MB
        GoldIndexMismatch,// Index component does not match metadata
        GoldMissCreate,//cache miss create
        CompletionApplied, //completions applied
        CompletionGiveUp, //give up, move on
        CompletionMaxSec,//max per frame
        SweepCount,//sweep count
        SweepMsMax, //max sweep ms
        SfxRetryHit,//retries hit bundle
        ClipOff,//clip not in bundle
        MissPiece,//IsCorePieceAvailable false
        BundleFail,//bundle download fail
        BundleRetry,//bundle retry
        BundleStall,//bundle retry expired
        NoNavmesh,//no navmesh
        Exceptions, //exceptions
        StaleMiss,//stale cache misses
        StaleCap5s,//cap events per 5s
        FxCapped,// skipped by ReferencedFxCaps
        OutfitDowngrade,// outfit mesh downgrade or reject (variant miss / invalid slot)
        Login5Retry,// Login5 (D3FI login) retry attempts
        /// <summary>
        /// Stored in tenths, so a 2.5 s wait is recorded as 25.
        /// </summary>
        Login5WaitSecMax,// Login5 max wait time in seconds seen (tenths, scaled)
        HeapGrowEvents,// die4 heap grow events (native, approximated)
        PreGrowGrantedMB,//pre-grow MB granted from cache
        RtCountMax,// renderer count max
        MobWaitBusy,//SchedBusy conn snapshots
        MobWaitPar,//SchedParallel depth sum
        MobWaitPrio,//WaitForMobProcessPriority completions
        MobWaitSecMax,//max wait seen (tenths sec)
        MobStarveBypass,//starvation bypass activations
        MobNoController,//async proc running, no array listener
        // Per-frame build worker cap tripped (build skipped).
        BuildGone,
        // Empty-actor sweep: Renderer was hidden but active GameObject
        // leaked (no MeshFilter / SkinnedMeshRenderer), so IsFxNPC false and
        // SetVisible never deactivated it.
        FxHidden,
        /// <summary>
        /// Count must stay last. Its value equals the number of counters (36 here).
        /// </summary>
        Count
    };
    public enum RanAniSubType
    {
        None = 0,
        OneHandSword = 1,
        TwoHandSword = 2,
        EitherSword = 3,
        Dagger = 4,
        Spear = 5,
        Bow = 6,
        Throw = 7,
        Mana = 8,
        BigSword = 9,//reserved
        Stick = 10,
        OneSaber = 11,// for 1H and EUanarm.NE_OH_SAB
        TwoSaber = 12,// EUanarm.NE_TH_SAB
        BigSaber = 13,//reserved
        EitherSaber = 14,//reserved
        Gwon = 15,
        Broom = 16,
        HoverBoard = 17,
        Pistol = 18,
        Rifle = 19,
        Side = 20,
        DualSpear = 21,
        ThrowingKnife = 22,
        ExtremeGlove = 23,
        TrickStick = 24, //뿜뿜
        TrickBox = 25, ////뾱뾱
        TrickWhip = 26,//채채
        ActorHammer = 27,
        ActorShield = 28,
        ActorUmbrella = 29, // Born Actor Umbrella
        /// <summary>
        /// Vehicle values start at 41, leaving 30 to 40 unused, and 46 is skipped, so the values
        /// are not one contiguous range.
        /// </summary>
        BikeA = 41, // For Vehicle BikeA Model Use
        BikeB = 42, // For Vehicle BikeB Model Use
        BikeC = 43, // For Vehicle BikeC Model Use
        BikeD = 44, // For Vehicle BikeD Model Use
        CarA = 45, // For Vehicle CarA Model Use
        RearCarA = 47,
    };
    /// <summary>
    /// Failed through RandomMax are numbered implicitly from 0 to 10. Inserting or reordering one
    /// changes the number of every member after it.
    /// </summary>
    public enum RanGrindingCondition
    {
        Failed,         // 강화실패 (n<=0, n>10)
        Success,        // 강화성공 (0<n<=10)
        NoItem,                // 강화할 아이템 없음 (MISS 가구, 넷울, 강화아이템 등)
        Max,           // 한계치 도달 (++ 표시는 BEST에만, 이곳에도 표시)
        NotBest,       // StarGrade가 (Best+1)을 넘어갔을 때.
        NotHigh,        // 일단 LOW부터 강화해야 합니다.
        NotBestItem,        // 베스트 등급 강화 안됨.
        NotNum,         // 강화할 숫자가 틀림.
        DefClass,             // 강화하기 위한 기본초기화를 했다면, 두개의 기본 조건은 일치해야 한다..
        Min,                // 폰트은행 공간부족.
        RandomMax,      // 가산기능 -> 가산수치가 최하 확정수치의 1 미만일때.
        TlGrindEnchant=13,   // TL_GRIND -> LOBYOBJECT 강화 강화수치는 젬을 제외한 일반 숫자와 동일한 점수로 인식
        AskServer = 100, //  클라이언트에서는 서버로 넘겨주는 갑. pt->m_pInventory 에 없는 내용은 서버로 넘겨주어야 함.
    };
}
