/*
 * Drives the login screen from first connect to entering the world. It connects to the login
 * server, sends a version check and an encrypted login, collects the game server list, then
 * connects to the chosen agent and repeats the version check and login there. After that it loads
 * the character list, handles create, delete and join, and hands control to the world builder.
 * flowState records which answer is awaited: HandlePackets, subscribed to PacketHandler, advances
 * it by message type, Update times out silent steps, and NetworkManager callbacks report connects
 * and drops. It also sends both registration forms, and retries login results 9 and 5 on timed
 * ladders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RanUnityClient.Ep1;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Scene component published as Instance by Awake. EnterWorld disables it and unsubscribes it
    /// from packets. Every re-entry method (ReturnToCharacterSelect, ReturnToServerSelect,
    /// BeginChannelTransfer, BeginReconnect, ReloginForServerList) therefore sets enabled back to
    /// true before doing anything, so that Update timeouts and HandleDisconnected start working
    /// again.
    /// </summary>
    public class LoginUIController : MonoBehaviour
    {
        /// <summary>
        /// One advertised channel. It is either parsed from a 173 message by ParseGameServerInfo or
        /// built locally by BeginChannelTransfer. group ties channels into one world on the
        /// server-select page; name and maintenance come only from optional trailing bytes, so
        /// older answers leave them empty and false.
        /// </summary>
        private struct GameServerInfo
        {
            /// <summary>
            /// May arrive empty. ParseGameServerInfo then substitutes the host currently connected
            /// to, and ConnectToSelectedAgent may replace a local or private address again.
            /// </summary>
            public string ip;
            public int port;
            public int group;
            public int channel;
            /// <summary>
            /// currentUsers and maxUsers feed ChannelState; a maxUsers of 0 or less always shows
            /// the channel as Full.
            /// </summary>
            public int currentUsers;
            public int maxUsers;
            /// <summary>
            /// When set, DescribeChannel appends " (PK)" to the channel label and
            /// GameSession.SetChannel receives it.
            /// </summary>
            public bool pk;
            public bool isNew;
            public string name;
            /// <summary>
            /// Set only when the optional flags byte after the name is present; a channel in
            /// maintenance is drawn red and not Open.
            /// </summary>
            public bool maintenance;
        }

        /// <summary>
        /// Which server answer is being waited for. Login-server and agent answers share message
        /// numbers (110/113/114 for version, 223 for login), so HandlePackets branches on this
        /// state to tell them apart. Update applies a 15 s limit to LoginServerVersion,
        /// LoginServerLogin and the three agent states, and 8 s to WaitingServerList.
        /// </summary>
        private enum LoginFlowState
        {
            Idle,
            /// <summary>
            /// Also used while a registration connects, so that the version answer reaches the
            /// isRegistering branch.
            /// </summary>
            LoginServerVersion,
            LoginServerLogin,
            WaitingServerList,
            SelectingServer,
            /// <summary>
            /// A drop in this state is expected (the old socket closing) and HandleDisconnected
            /// returns without reporting it.
            /// </summary>
            ConnectingAgent,
            AgentVersion,
            AgentLogin,
            CharacterSelect
        }

        [Header("Fallback Login Values")]
        public string usernameInput = "testuser";
        public string passwordInput = "testpass";

        [Header("Version Settings")]
        public int launcherVersion = 0x64;
        /// <summary>
        /// Sent in the version check, the login and registration requests and the character-list
        /// request.
        /// </summary>
        public int gameVersion = 0x384;

        [Header("UI References")]
        public InputField usernameField;
        public InputField passwordField;
        public Text statusText;

        /// <summary>
        /// Recommended school sent after the character list; -1 when the server did not send the block.
        /// </summary>
        public static int RecommendedSchool { get; private set; } = -1;

        /// <summary>Server-provided school bonus multiplier from the character list.</summary>
        public static float SchoolBonusMultiplier { get; private set; } = 2f;
        /// <summary>
        /// Kept from the last character list that carried the advice block. Unlike
        /// RecommendedSchool, it is not reset when a list arrives without one.
        /// </summary>
        public static int SchoolBonusMaxLevel { get; private set; } = 150;

        public Toggle rememberIdToggle;

        /// <summary>
        /// Set from RegisterAccount or RegisterAccountEp7 until the answer arrives. While it is
        /// set, a login-server version answer sends the pending registration instead of a login.
        /// </summary>
        private bool isRegistering;
        /// <summary>
        /// pendingRegUser and pendingRegPass feed SendRegisterRequest, which needs both. The EP7
        /// path sets pendingRegPass to null, so only the EP7 envelope can go out for it.
        /// </summary>
        private string pendingRegUser;
        private string pendingRegPass;
        private Action pendingRegSuccess;
        /// <summary>
        /// A non-null form selects the EP7 send after the version answer and is also required
        /// before a 9778 envelope is routed to HandleEp7RegisterEnvelope.
        /// </summary>
        private Ep7RegisterForm pendingEp7;
        /// <summary>
        /// Callback receiving each EP7 status text with a good flag; it is called for the waiting
        /// code 3 as well as for the final answer.
        /// </summary>
        private Action<string, bool> pendingRegStatus;

        private float loginLockedUntil;                    // time before input is accepted again after a rejection
        private const float LoginLockSeconds = 1.5f;

        public const int ClientBuildTag = 20261012;
        /// <summary>
        /// Declared field sizes. The wire code below writes literal widths instead: 21 bytes per
        /// encrypted id, password or pin, and 13 for the key.
        /// </summary>
        public const int USR_ID_LENGTH = 20;
        public const int USR_PASS_LENGTH = 20;
        public const int USR_RAND_PASS_LENGTH = 6;
        public const int ENCRYPT_KEY = 12;
        public const int MAX_IP_LENGTH = 20;
        public const int CHR_ID_LENGTH = 33;

        /// <summary>
        /// The agent's key from message 283, encrypted back into every login and registration
        /// request. ConnectLoginServer and ConnectToSelectedAgent clear it whenever a new handshake
        /// starts, and 283 is only accepted in agent states.
        /// </summary>
        private readonly byte[] encryptKey = new byte[13];
        /// <summary>
        /// Filled by one 173 message per channel and consumed by the closing 174. Indices into this
        /// list are the ServerIndex values the server-select page hands back to
        /// ConnectToSelectedAgent.
        /// </summary>
        private readonly List<GameServerInfo> gameServers = new List<GameServerInfo>();
        /// <summary>
        /// Rows from the latest 309 answer. They are cleared on every new login, relogin and
        /// reconnect, and before a post-create refresh.
        /// </summary>
        private readonly List<CharacterListEntry> characterRows = new List<CharacterListEntry>();
        /// <summary>
        /// Newest first and at most five entries, joined into statusText by SetStatus.
        /// </summary>
        private readonly List<string> statusHistory = new List<string>();
        private LoginFlowState flowState = LoginFlowState.Idle;
        /// <summary>
        /// Set by any version answer. It gates SendLoginRequest, and it lets RegisterAccountEp7
        /// send at once on a live connection.
        /// </summary>
        private bool versionAccepted;
        /// <summary>
        /// Stops a second login request within one handshake. It is reset whenever a new version
        /// answer or key arrives.
        /// </summary>
        private bool loginRequestSent;
        /// <summary>
        /// Blocks repeated Enter clicks while a join is pending. The join answer, a pin refusal,
        /// the Update timeout and the return paths clear it.
        /// </summary>
        private bool enterGameRequested;
        /// <summary>
        /// Read from the second int of a successful login answer. Mode 1 sends the existing pin at
        /// delete and after a 346 refusal. Mode 2 asks for a new pin twice at join, and becomes 1
        /// once a join is accepted.
        /// </summary>
        private int use2ndPass;                           // 0 off, 1 / 2 on (2 = PinAtJoin)

        private const bool PinAtJoin = false;
        /// <summary>
        /// The character of the last join sent. The 346 pin refusal uses it to reopen the pad, and
        /// the 9912 redirect uses it to rejoin the same character elsewhere.
        /// </summary>
        private int pendingJoinChaNum;
        /// <summary>
        /// The row the player clicked. TryGetCharacterByDbNum prefers it over characterRows.
        /// </summary>
        private CharacterListEntry pendingJoinRow;
        /// <summary>
        /// Update's copy of flowState from the previous frame; a difference restarts
        /// stateStartedAt.
        /// </summary>
        private LoginFlowState timedFlowState;
        private float joinSentAt;            // 0 = nothing in flight
        /// <summary>
        /// Start time of the current flowState step, measured in realtimeSinceStartup seconds.
        /// </summary>
        private float stateStartedAt;
        /// <summary>
        /// The channel last passed to ConnectToSelectedAgent, after its index was checked.
        /// </summary>
        private GameServerInfo selectedServer;

        /// <summary>
        /// World name used when a server entry carries no name of its own.
        /// </summary>
        private const string WorldBrandName = "ชินจูกุ";

        // Config site holding the login server address, and the key it expects in X-Ran-Client.
        private const string ConfigSiteUrl = "https://galdezo-online.example/client/ran_version.txt";
        private const string ConfigSiteKey = "YOUR_SITE_KEY";

        // --- EP7 register protocol ---
        public const ushort Ep7RegisterMsgInit = 2495;
        /// <summary>
        /// Inner ids carried inside an Ep1Wire envelope. Init opens the register session (U8 1) or
        /// closes it (U8 0), Action carries the form, and ActionFb is the answer HandlePackets
        /// picks out of message 9778.
        /// </summary>
        public const ushort Ep7RegisterMsgAction = 2496;
        public const ushort Ep7RegisterMsgActionFb = 2497;

        // Shared EP7 registration limits.
        public const int Ep7RegMin = 4;
        /// <summary>
        /// These limits are UTF-8 byte counts (see Bytes), so a Thai character counts as three
        /// bytes. Ep7RegMin applies to every field checked by CheckRegisterField.
        /// </summary>
        public const int Ep7RegIdMax = 20;
        public const int Ep7RegPassMax = 20;
        public const int Ep7RegMailMax = 50;
        public const int Ep7RegNameMax = 50;
        /// <summary>
        /// The captcha must be exactly this many characters; characters are counted, not bytes.
        /// </summary>
        public const int Ep7RegCaptcha = 5;

        /// <summary>
        /// Set by Awake, so the most recently awoken controller wins. SelfTestFeedLoginResult
        /// reaches the handler through it.
        /// </summary>
        public static LoginUIController Instance { get; private set; }

        /// <summary>
        /// Until this time, one disconnect is swallowed by HandleDisconnected, which then zeroes
        /// the value so that a second drop is reported.
        /// </summary>
        private float ignoreDisconnectUntil;

        /// <summary>
        /// Counts automatic retries for login result 9, capped at 4. A fresh button press, a
        /// reconnect or a relogin resets it.
        /// </summary>
        private int loginRetries;
        /// <summary>
        /// Character to join automatically when the next character list is shown. It is set by a
        /// channel transfer or a reconnect, and ShowCharacterListPage or ClearTransfer clears it.
        /// </summary>
        private int transferChaNum;
        /// <summary>
        /// Pin remembered from the last join; it is sent on the automatic join only when the
        /// account uses a second password.
        /// </summary>
        private string transferPin = string.Empty;

        // ---- login=5 auto-retry: the server still holds the account, the client retries --
        // The ladder opens with short gaps and then waits Login5DelayAfter between
        // attempts, giving up once Login5MaxWaitSec has passed.
        private const float Login5MaxWaitSec = 360f;
        private const float Login5DelayAfter = 30f;

        /// <summary>
        /// While true, Progress keeps the busy panel hidden and Update skips its generic 15 s login
        /// timeout, because the retry ladder owns the timing.
        /// </summary>
        private bool login5Waiting;
        /// <summary>
        /// login5StartedAt marks the first login=5 of the current wait; the 360 s ceiling is
        /// measured from it.
        /// </summary>
        private float login5StartedAt;
        private int login5Retries;
        // Generation advances on every end of a login=5 wait — only the retry coroutine
        // whose generation is still current may retry.
        private int login5Generation;

        // ---- self-test: a synthetic login answer driven through the production handler ----

        /// <summary>End state of the automated login-5 proof: "off" / "idle" / "retry:N" / "success" / "nocontroller" / "fail:<n>".</summary>
        internal static string SelfTestLoginState { get; private set; } = "idle";

        /// <summary>Flow state the proof was entered from — kept across the injected answer.</summary>
        private static LoginFlowState selfTestFlowBefore = LoginFlowState.Idle;

        /// <summary>True only while SelfTestFeedLoginResult drives the handler.</summary>
        private static bool selfTestFeed;

        /// <summary>Short hashed device id sent with the version check.</summary>
        private static string MachineId()
        {
            // Hashes the device id with SHA-1 and keeps the first 10 bytes as 20 lowercase hex
            // digits, so the raw identifier is not sent. An unsupported id or any exception gives
            // an empty hw= field.
            try
            {
                var raw = SystemInfo.deviceUniqueIdentifier;
                if (string.IsNullOrEmpty(raw) || raw == SystemInfo.unsupportedIdentifier) return "";
                using (var sha = System.Security.Cryptography.SHA1.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)), 0, 10)
                        .Replace("-", "").ToLowerInvariant();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Client profile line appended to the version check.</summary>
        private static string DeviceSummary()
        {
            // The summary uses '|' between fields, so a '|' inside a value becomes '/' to keep the
            // line splittable. A null value becomes empty.
            string Clean(string v) => (v ?? "").Replace('|', '/').Trim();
            string emu = "";
            string inst = "";
            // Read inside try so that a throw leaves inst empty instead of failing the version
            // check.
            try { inst = Clean(Application.installerName); }
            catch (Exception) { }
            // Produces key=value pairs joined by '|': client tag, app version, hashed device id,
            // emu, model, GPU, CPU, OS and installer. SendVersionCheck sends it as UTF-8, cut to
            // 400 bytes.
            return "cv=" + ClientBuildTag + "|av=" + Clean(Application.version) + "|hw=" + MachineId() +
                   "|emu=" + emu + "|model=" + Clean(SystemInfo.deviceModel) +
                   "|gpu=" + Clean(SystemInfo.graphicsDeviceName) + "|cpu=" + Clean(SystemInfo.processorType) +
                   "|os=" + Clean(SystemInfo.operatingSystem) + "|inst=" + inst;
        }

        // ---- re-open detection: ask for index.html once and reload only when its build id differs ----
        // One reload per build id, stored BEFORE the navigation.
        private static System.Collections.IEnumerator CheckWebBuildFresh()
        {
            // Nothing to compare without the running page's own build id, so the check ends at
            // once.
            string mine = RanPage.BuildId;
            if (string.IsNullOrEmpty(mine)) yield break;
            // Strips the query and fragment, then the file name. For example, /game/index.html?x#y
            // becomes /game/, and index.html is appended to that folder.
            string baseUrl = Application.absoluteURL;
            int q = baseUrl.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) baseUrl = baseUrl.Substring(0, q);
            if (!baseUrl.EndsWith("/")) baseUrl = baseUrl.Substring(0, baseUrl.LastIndexOf('/') + 1);
            // The ticks value makes every request URL unique, so an HTTP cache cannot answer with
            // an old copy.
            using (var req = UnityEngine.Networking.UnityWebRequest.Get(baseUrl + "index.html?fresh=" + DateTime.UtcNow.Ticks))
            {
                req.timeout = 10;
                yield return req.SendWebRequest();
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success) yield break;
                // Captures the quoted value after ep9BuildId = in the fetched page; a page without
                // it ends the check.
                var m = System.Text.RegularExpressions.Regex.Match(req.downloadHandler.text ?? "", "ep9BuildId\\s*=\\s*\"([^\"]+)\"");
                if (!m.Success) yield break;
                string live = m.Groups[1].Value.Trim();
                if (live.Length == 0 || live == mine) yield break;
                // One reload per live build id. If the page keeps serving an older build after
                // reloading for that id, the check stops here instead of reloading in a loop.
                if (PlayerPrefs.GetString("web.reloadedFor", "") == live) yield break;
                // Saved before navigating because the reload ends this page, and anything after it
                // might not run.
                PlayerPrefs.SetString("web.reloadedFor", live);
                PlayerPrefs.Save();
                Debug.Log("[web] page build " + mine + " is old (live " + live + ") - reloading");
                RanPage.Reload("newbuild");
            }
        }

        /// <summary>
        /// 0 unknown, 1 Android, 2 Windows, 3 iPhone, 4 WebGL browser.
        /// </summary>
        private static int PlatformCode()
        {
            // WindowsEditor shares code 2 with the Windows player, so editor runs report as
            // Windows.
            switch (Application.platform)
            {
                case RuntimePlatform.Android: return 1;
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer: return 2;
                case RuntimePlatform.IPhonePlayer: return 3;
                case RuntimePlatform.WebGLPlayer: return 4;
                default: return 0;
            }
        }

        private void Awake()
        {
            Instance = this;
        }
        /// <summary>
        /// Re-enters the lobby from the world. It shows the characterRows already held at once and,
        /// when a network exists, asks for a fresh list whose 309 answer redraws the page.
        /// </summary>
        public void ReturnToCharacterSelect()
        {
            enabled = true;
            enterGameRequested = false;
            flowState = LoginFlowState.CharacterSelect;
            var loginPanel = GameObject.Find("LoginPanel");
            if (loginPanel != null) loginPanel.SetActive(false);
            ShowCharacterListPage();
            if (NetworkManager.Instance != null) RequestCharacterBaseList();
        }
        /// <summary>Back from a dead-end screen to the channel list.</summary>
        public void ReturnToServerSelect()
        {
            // Reuses the gameServers list already held. If a reconnect target is still set,
            // ShowServerSelect may jump straight into that channel instead of drawing the page.
            enabled = true;
            enterGameRequested = false;
            var loginPanel = GameObject.Find("LoginPanel");
            if (loginPanel != null) loginPanel.SetActive(false);
            ShowServerSelect();
        }
        private void OnEnable()
        {
            // Removing before adding keeps HandlePackets subscribed at most once across repeated
            // enable cycles.
            if (PacketHandler.Instance != null)
            {
                PacketHandler.Instance.OnPacketReceived -= HandlePackets;
                PacketHandler.Instance.OnPacketReceived += HandlePackets;
            }
            // The busy panel reports a stuck state through this static hook. OnDisable clears it
            // so that a disabled controller gets no callbacks.
            RanLoginBusy.OnStuck = OnBusyStuck;
        }

        private void OnDisable()
        {
            // While disabled (in the world) this controller receives no packets; EnterWorld also
            // unsubscribes explicitly.
            if (PacketHandler.Instance != null) PacketHandler.Instance.OnPacketReceived -= HandlePackets;
            RanLoginBusy.OnStuck = null;
            RanLoginBusy.Hide();
        }

        private void Start()
        {
            // Reaching this screen means the account is back at the lobby.
            RanPartyClient.OnLoggedOut();

            // Crash breadcrumb left by the options page: report it once, then forget it.
            string crumb = PlayerPrefs.GetString("opt.crumb", string.Empty);
            // The breadcrumb is deleted and saved before the alert opens, so it is reported only
            // once.
            if (!string.IsNullOrEmpty(crumb))
            {
                PlayerPrefs.DeleteKey("opt.crumb");
                PlayerPrefs.Save();
                RanLoginAlert.Show(Tr.T("รายงานอาการเกมปิดตัว"),
                    Tr.T("รอบก่อนเกมปิดตัวระหว่างเปิดหน้าตัวเลือก") + "\n"
                    + Tr.T("ขั้นสุดท้ายที่ไปถึง") + ": " + crumb + "\n\n"
                    + Tr.T("ช่วยถ่ายภาพหน้าจอนี้ส่งให้ทีมงานด้วยครับ"));
            }
            RanLoadingAds.Prefetch(); // banners load during the loading screen, not after it
            RanGamePopup.Prefetch();

            RanPatchNotes.Prefetch();
            // The patch gate runs as a coroutine alongside the rest of Start.
            StartCoroutine(RanPatchGate.Run());
            // Intro music is skipped only when the page is both lite and in recovery.
            if (!RanPage.IsLite || !RanPage.Recovery)
                RanAudioManager.Instance.PlayBGM("intro", 1.2f, true);
            RanAudioManager.Instance.PlayAmbience(280, .35f, true);
            // These NetworkManager handlers stay subscribed until OnDestroy, even while disabled.
            // OnConnected drives SendVersionCheck for the login server and for a separate agent
            // socket alike, and HandleDisconnected checks enabled itself.
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnConnected += SendVersionCheck;
                NetworkManager.Instance.OnDisconnected += HandleDisconnected;
                NetworkManager.Instance.OnConnectionFailed += HandleConnectionFailed;
            }
            // The fetch runs in the background. A press before it finishes connects to whatever
            // address PlayerPrefs already holds, or to the default.
            StartCoroutine(FetchServerConfigFromDrive());
        }

        /// <summary>
        /// Reads the config text once. A version block shows its modal and stops. A parsed host and
        /// port is saved to PlayerPrefs, which is where ConnectLoginServer reads from, and is
        /// copied into NetworkManager. Failures only log, leaving the saved or default address in
        /// use.
        /// </summary>
        private System.Collections.IEnumerator FetchServerConfigFromDrive()
        {
            // The loop stops at the first URL that blocks or yields an address; with a single URL
            // it runs once.
            string[] urls = { ConfigSiteUrl };
            foreach (string url in urls)
            {
                using (var req = UnityEngine.Networking.UnityWebRequest.Get(url))
                {
                    req.timeout = 8;
                    // The client key header is attached only for the config site's own URL.
                    if (url == ConfigSiteUrl) req.SetRequestHeader("X-Ran-Client", ConfigSiteKey);
                    yield return req.SendWebRequest();
                    if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[ServerConfig] Failed to fetch server config from {url}: {req.error}");
                    }
                    else
                    {
                        string text = req.downloadHandler.text;
                        // A client older than the site's required version gets a notice and no way in.
                        RanVersionGate.Read(text);
                        // A blocked client never reaches the host parse, so no new address is
                        // stored.
                        if (RanVersionGate.Blocked)
                        {
                            Debug.LogWarning($"[Version] เวอร์ชัน {RanVersionGate.Current} เก่ากว่า " +
                                             $"{RanVersionGate.Required} - ปิดทางเข้าเกม");
                            RanVersionGate.ShowModal();
                            break;
                        }
                        if (TryParseServerConfig(text, out string cfgHost, out int cfgPort))
                        {
                            Debug.Log($"[ServerConfig] Fetched dynamic server config from {url}: {cfgHost}:{cfgPort}");
                            PlayerPrefs.SetString("Ran_ServerIP", cfgHost);
                            PlayerPrefs.SetInt("Ran_ServerPort", cfgPort);
                            PlayerPrefs.Save();
                            if (NetworkManager.Instance != null)
                            {
                                NetworkManager.Instance.serverIp = cfgHost;
                                NetworkManager.Instance.serverPort = cfgPort;
                            }
                            break;
                        }
                        else
                        {
                            Debug.LogWarning($"[ServerConfig] Could not parse server config from {url}: {text}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts "Host:" and "Port:" lines, or a bare host:port line; a later line overrides an
        /// earlier one. Example: the text "Version: 3" then "gamehost:29001" skips the first line,
        /// splits the second into gamehost and 29001, and returns true.
        /// </summary>
        public static bool TryParseServerConfig(string text, out string host, out int port)
        {
            host = null;
            port = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                {
                    host = line.Substring(5).Trim();
                }
                else if (line.StartsWith("Port:", StringComparison.OrdinalIgnoreCase))
                {
                    // A failed parse writes 0 into port, replacing any value found on an earlier
                    // line.
                    int.TryParse(line.Substring(5).Trim(), out port);
                }
                else if (!line.StartsWith("Version:", StringComparison.OrdinalIgnoreCase) &&
                         !line.StartsWith("Download:", StringComparison.OrdinalIgnoreCase) &&
                         line.Contains(":") && !line.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = line.Split(':');
                    if (parts.Length >= 2)
                    {
                        host = parts[0].Trim();
                        int.TryParse(parts[1].Trim(), out port);
                    }
                }
            }
            // Both parts are required; a host without a positive port returns false.
            return !string.IsNullOrEmpty(host) && port > 0;
        }

        /// <summary>
        /// Checks every step timeout against realtimeSinceStartup, so a paused game or a changed
        /// timeScale does not stretch them. The first two checks run before the clock sync below,
        /// so they use the stateStartedAt that ConnectLoginServer and RequestGameServerList set
        /// directly.
        /// </summary>
        private void Update()
        {
            // No answer at all (e.g. the port is closed): fail the panel ourselves.
            if (flowState == LoginFlowState.LoginServerVersion
                && Time.realtimeSinceStartup - stateStartedAt > 15f)
            {
                // Idle plus the return stops the later checks from firing for the same silent
                // connect.
                flowState = LoginFlowState.Idle;
                RanLoadingScreen.Release();
                LoginSceneBuilder.ShowLoginPage();
                Fail(Tr.T("เชื่อมต่อไม่สำเร็จ"),
                    Tr.T("เชื่อมต่อเซิร์ฟเวอร์ไม่สำเร็จ กรุณาลองใหม่อีกครั้ง"));
                Debug.LogWarning("Timed out waiting for the login server version answer.");
                return;
            }

            // The server list gets 8 s, counted from RequestGameServerList. There is no return
            // here, so the state sync below records Idle in the same frame.
            if (flowState == LoginFlowState.WaitingServerList
                && Time.realtimeSinceStartup - stateStartedAt > 8f)
            {
                flowState = LoginFlowState.Idle;
                RanLoadingScreen.Release();
                LoginSceneBuilder.ShowLoginPage();
                Fail(Tr.T("เชื่อมต่อไม่สำเร็จ"),
                    Tr.T("เซิร์ฟเวอร์ไม่ส่งรายการเซิร์ฟเวอร์มา กรุณาลองใหม่อีกครั้ง"));
                Debug.LogWarning("Timed out waiting for NET_MSG_SND_GAME_SVR_END from LoginServer.");
            }

            // Restarts the clock whenever flowState differs from the last frame. Each age below is
            // then measured from when its step began, even for states set without touching
            // stateStartedAt, such as AgentVersion.
            if (flowState != timedFlowState)
            {
                timedFlowState = flowState;
                stateStartedAt = Time.realtimeSinceStartup;
            }

            // No answer to the login itself: a silent server would otherwise keep the busy panel up forever.
            float flowAge = Time.realtimeSinceStartup - stateStartedAt;
            // A login=5 wait owns its own ladder, so the generic 15 s ceiling does not apply to it.
            if (flowState == LoginFlowState.LoginServerLogin
                && flowAge > 15f && !login5Waiting && !selfTestFeed)
            {
                // The self-test feed is also exempt, since it sets LoginServerLogin without
                // restarting the clock.
                Debug.LogWarning("Timed out waiting for the login answer (NET_MSG_LOGIN_FB).");
                LoginStepTimedOut(Tr.T("เซิร์ฟเวอร์ไม่ตอบการเข้าสู่ระบบ กรุณาลองใหม่อีกครั้ง"));
                return;
            }

            // One 15 s limit covers connecting to the agent and its version and login answers, and
            // it is restarted at each step change.
            if ((flowState == LoginFlowState.ConnectingAgent
                    || flowState == LoginFlowState.AgentVersion
                    || flowState == LoginFlowState.AgentLogin)
                && flowAge > 15f)
            {
                // The state names which step of the agent handshake went silent.
                Debug.LogWarning($"Timed out in {flowState} (game server connect / version / login).");
                LoginStepTimedOut(Tr.T("เชื่อมต่อเซิร์ฟเวอร์เกมไม่สำเร็จ (ไม่มีการตอบกลับ) กรุณาลองใหม่อีกครั้ง"));
                return;
            }

            // No answer to the character join within 15 s.
            if (enterGameRequested && joinSentAt > 0f
                && Time.realtimeSinceStartup - joinSentAt > 15f)
            {
                // Clearing joinSentAt first keeps this alert from repeating on the next frame.
                joinSentAt = 0f;
                enterGameRequested = false;
                RanLoadingScreen.Release();
                Fail(Tr.T("เข้าเกมไม่สำเร็จ"),
                    Tr.T("เซิร์ฟเวอร์ไม่ตอบการเข้าเกม กรุณากดเข้าเกมอีกครั้ง"));
                Debug.LogWarning("Timed out waiting for NET_MSG_LOBBY_CHAR_JOIN answer.");
            }

            // A login=5 wait whose flow moved on (for example to the server list) must lose its
            // notice; it only applies on lite pages, where the wait can start.
            if (RanPage.IsLite && login5Waiting
                && flowState != LoginFlowState.LoginServerLogin
                && flowState != LoginFlowState.LoginServerVersion)
            {
                EndLogin5Wait(); // the wait ended some other way — its notice must not outlive it
            }
        }

        private void OnDestroy()
        {
            if (NetworkManager.Instance != null)
            {
                // The instance subscriptions are released here and not in OnDisable, so disconnect
                // and connect events still arrive while the controller is disabled in the world.
                NetworkManager.Instance.OnConnected -= SendVersionCheck;
                NetworkManager.Instance.OnDisconnected -= HandleDisconnected;
                NetworkManager.Instance.OnConnectionFailed -= HandleConnectionFailed;
            }
            if (PacketHandler.Instance != null)
                PacketHandler.Instance.OnPacketReceived -= HandlePackets;
        }

        /// <summary>
        /// Login button: checks the version gate, the post-rejection lockout and the id, stores the
        /// remember-id choice, then starts a fresh connection. An empty password is not refused
        /// here; the server decides.
        /// </summary>
        public void OnClickLogin()
        {
            RanAudioManager.Instance.PlayButtonClick();
            if (RanVersionGate.Blocked) { RanVersionGate.ShowModal(); return; }
            // A fixed 1.5 s lockout after any rejection (see LoginLockSeconds).
            if (Time.realtimeSinceStartup < loginLockedUntil)
            {
                RanAudioManager.Instance.PlayUISound(208, 1f);
                Fail(Tr.T("แจ้งเตือน"), Tr.T("รอสักครู่แล้วลองใหม่"));
                return;
            }
            if (usernameField != null) usernameInput = usernameField.text;
            if (passwordField != null) passwordInput = passwordField.text;

            if (string.IsNullOrWhiteSpace(usernameInput))
            {
                RanAudioManager.Instance.PlayUISound(208, 1f);
                Fail(Tr.T("เข้าสู่ระบบไม่สำเร็จ"), Tr.T("กรุณากรอกไอดี"));
                return;
            }

            // Unticking the remember-id toggle deletes the saved id as well as clearing the flag.
            if (rememberIdToggle != null)
            {
                if (rememberIdToggle.isOn)
                {
                    PlayerPrefs.SetString("Ran_SavedUsername", usernameInput);
                    PlayerPrefs.SetInt("Ran_RememberID", 1);
                }
                else
                {
                    PlayerPrefs.DeleteKey("Ran_SavedUsername");
                    PlayerPrefs.SetInt("Ran_RememberID", 0);
                }
                PlayerPrefs.Save();
            }

            // A fresh press starts the result-9 retry count over.
            loginRetries = 0;
            ConnectLoginServer();
        }

        /// <summary>
        /// Common start of every login attempt, including retries, reconnects and relogins. It
        /// closes any open socket, points NetworkManager at the saved address (or the default),
        /// resets all handshake state and connects. The OnConnected event then fires
        /// SendVersionCheck.
        /// </summary>
        private void ConnectLoginServer()
        {
            string defaultHost = "play.galdezo-online.example";
            int defaultPort = 29001;
            string host = PlayerPrefs.GetString("Ran_ServerIP", defaultHost);
            int port = PlayerPrefs.GetInt("Ran_ServerPort", defaultPort);
            // An intentional close is announced to the connection watch and covered by a 3 s
            // ignore window, so the old socket's drop does not show a failure or bounce to the
            // login page.
            if (NetworkManager.Instance.IsConnected)
            {
                ignoreDisconnectUntil = Time.realtimeSinceStartup + 3f;
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }
            NetworkManager.Instance.serverIp = host;
            NetworkManager.Instance.serverPort = port;
            Progress(Tr.T("กำลังเข้าสู่ระบบ..."));
            Debug.Log($"Attempting to connect to Login Server {host}:{port}...");
            // The state and its start time are set together so that Update's 15 s version timeout
            // starts now.
            flowState = LoginFlowState.LoginServerVersion;
            stateStartedAt = Time.realtimeSinceStartup;
            versionAccepted = false;
            loginRequestSent = false;
            enterGameRequested = false;
            // Old servers, characters and key are dropped so nothing from an earlier session is
            // mixed into this one.
            gameServers.Clear();
            characterRows.Clear();
            Array.Clear(encryptKey, 0, encryptKey.Length);
            NetworkManager.Instance.ConnectToServer();
        }

        /// <summary>
        /// Older registration path. It checks lengths in characters (id at least 3, password at
        /// least 4) and a matching confirmation. If already connected it sends message 9112 at
        /// once; otherwise it connects, and the version answer sends it.
        /// </summary>
        public void RegisterAccount(string username, string password, string confirmPassword, Action onSuccess = null)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                Fail(Tr.T("สมัครสมาชิก"), Tr.T("Please enter username and password. (กรุณากรอกไอดีและรหัสผ่าน)"));
                return;
            }
            if (username.Length < 3)
            {
                Fail(Tr.T("สมัครสมาชิก"), Tr.T("Username must be at least 3 characters. (ไอดีต้องมีอย่างน้อย 3 ตัวอักษร)"));
                return;
            }
            if (password.Length < 4)
            {
                Fail(Tr.T("สมัครสมาชิก"), Tr.T("Password must be at least 4 characters. (รหัสผ่านต้องมีอย่างน้อย 4 ตัวอักษร)"));
                return;
            }
            if (password != confirmPassword)
            {
                Fail(Tr.T("สมัครสมาชิก"), Tr.T("Passwords do not match! (รหัสผ่านและยืนยันรหัสผ่านไม่ตรงกัน)"));
                return;
            }

            isRegistering = true;
            pendingRegUser = username;
            pendingRegPass = password;
            pendingRegSuccess = onSuccess;
            // The new credentials are copied into the login fields so the user can log in right
            // after a successful registration.
            if (usernameField != null) usernameField.text = username;
            if (passwordField != null) passwordField.text = password;
            usernameInput = username;
            passwordInput = password;

            if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
            {
                SendRegisterRequest();
                return;
            }

            string host = PlayerPrefs.GetString("Ran_ServerIP", "play.galdezo-online.example");
            int port = PlayerPrefs.GetInt("Ran_ServerPort", 29001);
            NetworkManager.Instance.serverIp = host;
            NetworkManager.Instance.serverPort = port;
            Progress(Tr.T("กำลังเชื่อมต่อเซิร์ฟเวอร์เพื่อสมัครสมาชิก..."));
            // LoginServerVersion makes the coming version answer take the isRegistering branch,
            // and Update times out a silent connect.
            flowState = LoginFlowState.LoginServerVersion;
            stateStartedAt = Time.realtimeSinceStartup;
            NetworkManager.Instance.ConnectToServer();
        }

        // ---- EP7 self-registration ----------------------------------------

        /// <summary>
        /// Registration text from the game's data, with its %u slots filled in order.
        /// </summary>
        public static string Ep7RegText(string key, int min = 0, int max = 0)
        {
            // Fills only the first two %u markers, with min then max. When RanGameText.Get returns
            // null the key itself is used as the text. Example: "size %u-%u" with 4 and 20 becomes
            // "size 4-20".
            string t = RanGameText.Get(key) ?? key;
            int i = t.IndexOf("%u", StringComparison.Ordinal);
            if (i >= 0) t = t.Substring(0, i) + min + t.Substring(i + 2);
            i = t.IndexOf("%u", StringComparison.Ordinal);
            if (i >= 0) t = t.Substring(0, i) + max + t.Substring(i + 2);
            return t;
        }

        /// <summary>
        /// Byte length in UTF-8; null counts as 0.
        /// </summary>
        private static int Bytes(string s) { return System.Text.Encoding.UTF8.GetByteCount(s ?? string.Empty); }

        /// <summary>
        /// Registration form with the game's own field limits.
        /// </summary>
        public sealed class Ep7RegisterForm
        {
            /// <summary>
            /// Every string starts empty rather than null, so validation reads an untouched field
            /// as blank.
            /// </summary>
            public string User = "", Pass = "", Pass2 = "", Sa = "", Mail = "", FullName = "";
            /// <summary>
            /// Sent as a raw 32-bit value; validation does not check it.
            /// </summary>
            public uint   Referral;
        }

        /// <summary>
        /// One field's rule: blank → "empty" text, outside the byte limits → "size" text, otherwise null.
        /// </summary>
        internal static string CheckRegisterField(string v, string empty, string size, int max)
        {
            // Example: the user "abc" is 3 bytes, below Ep7RegMin 4, so the size text filled with
            // 4 and 20 is returned. The same name in Thai script, 9 bytes, passes.
            if (string.IsNullOrEmpty(v)) return Ep7RegText(empty);
            return Bytes(v) >= Ep7RegMin && Bytes(v) <= max ? null : Ep7RegText(size, Ep7RegMin, max);
        }

        /// <summary>
        /// Client-side validation in game order. A null result means the form passed.
        /// </summary>
        public static string ValidateEp7Register(Ep7RegisterForm f, string pass2Confirm, string pinConfirm,
            string saConfirm, string captchaTyped, string captchaShown)
        {
            // Stops at the first failure, so the user sees one message at a time in this fixed
            // order. The confirm and captcha comparisons are exact and case-sensitive, and the id
            // character rule runs last, after every length check.
            string w;
            if ((w = CheckRegisterField(f.User, "RAN_REGISTER_FB_USER_EMPTY", "RAN_REGISTER_FB_USER_SIZE", Ep7RegIdMax)) != null) return w;
            if ((w = CheckRegisterField(f.Pass, "RAN_REGISTER_FB_PASS_EMPTY", "RAN_REGISTER_FB_PASS_SIZE", Ep7RegPassMax)) != null) return w;
            if (f.Pass != pass2Confirm) return Ep7RegText("RAN_REGISTER_FB_PASS_MISMATCH");
            if ((w = CheckRegisterField(f.Pass2, "RAN_REGISTER_FB_PASS2_EMPTY", "RAN_REGISTER_FB_PASS2_SIZE", Ep7RegPassMax)) != null) return w;
            if (f.Pass2 != pinConfirm) return Ep7RegText("RAN_REGISTER_FB_PASS2_MISMATCH");
            int pinRule = CheckPin(f.Pass2, null);  // reuses the 2nd-password rules: 4 digits, not all the same
            if (pinRule != 1) return PinRuleMessage(pinRule);
            if ((w = CheckRegisterField(f.Mail, "RAN_REGISTER_FB_MAIL_EMPTY", "RAN_REGISTER_FB_MAIL_SIZE", Ep7RegMailMax)) != null) return w;
            if ((w = CheckRegisterField(f.FullName, "RAN_REGISTER_FB_FULLNAME_EMPTY", "RAN_REGISTER_FB_FULLNAME_SIZE", Ep7RegNameMax)) != null) return w;
            if ((w = CheckRegisterField(f.Sa, "RAN_REGISTER_FB_SA_EMPTY", "RAN_REGISTER_FB_SA_SIZE", Ep7RegPassMax)) != null) return w;
            if (f.Sa != saConfirm) return Ep7RegText("RAN_REGISTER_FB_SA_MISMATCH");
            if (string.IsNullOrEmpty(captchaTyped)) return Ep7RegText("RAN_REGISTER_FB_CAPTCHA_EMPTY");
            // The captcha length is counted in characters, and both %u slots take 5.
            if (captchaTyped.Length != Ep7RegCaptcha) return Ep7RegText("RAN_REGISTER_FB_CAPTCHA_SIZE", Ep7RegCaptcha, Ep7RegCaptcha);
            if (captchaTyped != captchaShown) return Ep7RegText("RAN_REGISTER_FB_CAPTCHA_MISMATCH");
            // Only ASCII letters and digits are allowed in the id. Thai or punctuation passes the
            // byte-length check above but fails here.
            if (f.User.Any(c => !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')))) return Ep7RegText("RAN_REGISTER_FB_USER_STRING");
            return null;
        }

        /// <summary>
        /// Register feedback code → the wording of the matching RAN_REGISTER_FB_* text key.
        /// </summary>
        public static string Ep7RegisterFbText(int fb, out bool good)
        {
            good = fb == 3 || fb == 6;  // verification mail sent / registration done
            // Codes 8–12 and 13–17 map pairwise onto the same size texts. Any unlisted code,
            // including 0, gives the generic server error with good false.
            switch (fb)
            {
                case 1:  return Ep7RegText("RAN_REGISTER_FB_ERROR_NOTREG");
                case 2:  return Ep7RegText("RAN_REGISTER_FB_ERROR_ONREGWAIT");
                case 3:  return Ep7RegText("RAN_REGISTER_FB_GOOD_WAITING");
                case 4:  return Ep7RegText("RAN_REGISTER_FB_RESULT_ERROR");
                case 5:  return Ep7RegText("RAN_REGISTER_FB_RESULT_TAKEN");
                case 6:  return Ep7RegText("RAN_REGISTER_FB_RESULT_DONE");
                case 7:  return Tr.T("อีเมลนี้ถูกใช้สมัครแล้ว");
                case 8: case 13:  return Ep7RegText("RAN_REGISTER_FB_USER_SIZE", Ep7RegMin, Ep7RegIdMax);
                case 9: case 14:  return Ep7RegText("RAN_REGISTER_FB_PASS_SIZE", Ep7RegMin, Ep7RegPassMax);
                case 10: case 15: return Ep7RegText("RAN_REGISTER_FB_PASS2_SIZE", Ep7RegMin, Ep7RegPassMax);
                case 11: case 16: return Ep7RegText("RAN_REGISTER_FB_MAIL_SIZE", Ep7RegMin, Ep7RegMailMax);
                case 12: case 17: return Ep7RegText("RAN_REGISTER_FB_SA_SIZE", Ep7RegMin, Ep7RegPassMax);
                case 18: return Ep7RegText("RAN_REGISTER_FB_USER_STRING");
                case 19: return Ep7RegText("RAN_REGISTER_FB_PASS_STRING");
                case 20: return Ep7RegText("RAN_REGISTER_FB_PASS2_STRING");
                case 21: return Ep7RegText("RAN_REGISTER_FB_MAIL_STRING");
                case 22: return Ep7RegText("RAN_REGISTER_FB_SA_STRING");
                case 23: case 24: return Ep7RegText("RAN_REGISTER_FB_FULLNAME_SIZE", Ep7RegMin, Ep7RegNameMax);
                case 25: return Ep7RegText("RAN_REGISTER_FB_FULLNAME_STRING");
                case 26: return Tr.T("เครื่องนี้สมัครไอดีครบจำนวนที่กำหนดแล้ว");
                // The referral size text is filled with 1 and 10 instead of the shared limits.
                case 27: case 28: return Ep7RegText("RAN_REGISTER_FB_REFERRAL_SIZE", 1, 10);
                case 29: return Ep7RegText("RAN_REGISTER_FB_REFERRAL_EMPTY");
                case 30: return Ep7RegText("RAN_REGISTER_FB_REFERRAL_INVALID");
                default: return Ep7RegText("RAN_REGISTER_FB_ERROR_SERVER");
            }
        }

        /// <summary>
        /// Send the EP7 registration form, connecting to the login server first when needed.
        /// </summary>
        public void RegisterAccountEp7(Ep7RegisterForm form, Action<string, bool> onStatus, Action onSuccess)
        {
            // A null form returns at once, without setting state or calling onStatus.
            if (form == null) return;
            isRegistering = true;
            pendingEp7 = form;
            pendingRegUser = form.User;
            // No password is kept for the older 9112 path; the EP7 form carries its own.
            pendingRegPass = null;
            pendingRegStatus = onStatus;
            pendingRegSuccess = onSuccess;
            // It sends at once only when a connection exists and its version is already accepted.
            // Otherwise it connects, and HandlePackets sends the form after the version answer.
            if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected
                && versionAccepted) { SendEp7Register(); return; }
            // Without a NetworkManager the attempt ends immediately with the generic server error
            // through onStatus.
            if (NetworkManager.Instance == null)
            {
                if (onStatus != null) onStatus(Ep7RegText("RAN_REGISTER_FB_ERROR_SERVER"), false);
                isRegistering = false;
                return;
            }
            NetworkManager.Instance.serverIp = PlayerPrefs.GetString("Ran_ServerIP", "play.galdezo-online.example");
            NetworkManager.Instance.serverPort = PlayerPrefs.GetInt("Ran_ServerPort", 29001);
            Progress(Tr.T("กำลังเชื่อมต่อเซิร์ฟเวอร์เพื่อสมัครสมาชิก..."));
            flowState = LoginFlowState.LoginServerVersion;
            stateStartedAt = Time.realtimeSinceStartup;
            NetworkManager.Instance.ConnectToServer();
        }

        private void SendEp7Register()
        {
            // Opens the register session with Init (flag 1), then sends the whole form in the
            // Action envelope right after. Strings go as Str32, the referral as U32, followed by
            // two empty strings.
            var f = pendingEp7;
            if (f == null) return;
            Progress(Tr.F("กำลังส่งคำขอสมัครสมาชิก '{0}'...", f.User));
            Ep1Wire.SendEnvelope(Ep7RegisterMsgInit, new Ep1Wire.Writer().I32(0).U8(1));
            Ep1Wire.SendEnvelope(Ep7RegisterMsgAction, new Ep1Wire.Writer()
                .I32(0).Str32(f.User).Str32(f.Pass).Str32(f.Pass2).Str32(f.Sa).Str32(f.Mail).Str32(f.FullName)
                .U32(f.Referral).Str32(string.Empty).Str32(string.Empty));
        }

        /// <summary>
        /// Tell the server that the registration page closed and drop the pending attempt.
        /// </summary>
        public void EndRegisterEp7()
        {
            // The close flag (U8 0) is sent only when a form is pending and the socket is up; the
            // local state is dropped either way.
            if (pendingEp7 != null && NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
                Ep1Wire.SendEnvelope(Ep7RegisterMsgInit, new Ep1Wire.Writer().I32(0).U8(0));
            isRegistering = false;
            pendingEp7 = null;
            pendingRegStatus = null;
            pendingRegSuccess = null;
            RanLoginBusy.Hide();
        }

        /// <summary>EP7 register answer (2497) or the route-disabled envelope (7401). FB 3 keeps waiting.</summary>
        private void HandleEp7RegisterEnvelope(byte[] payload)
        {
            // Route switched off by the server: end the attempt with its off text.
            ushort route = BitConverter.ToUInt16(payload, 0);
            // The payload begins with the two-byte inner id; 7401 means the server switched the
            // route off, and its text comes from Ep7FeatureState.
            if (route == 7401)
            {
                var disabled = new Ep1Wire.Reader(payload, 2);
                Ep7FeatureState.HandleEnvelope(route, ref disabled);
                isRegistering = false;
                RanLoginBusy.Hide();
                if (pendingRegStatus != null) pendingRegStatus(Ep7FeatureState.OffText(), false);
                return;
            }
            // The feedback code is the int right after the two-byte id. A shorter payload reads as
            // 0, which maps to the generic server error.
            int fb = payload.Length >= 6 ? BitConverter.ToInt32(payload, 2) : 0;
            string text = Ep7RegisterFbText(fb, out bool fbGood);
            Debug.Log($"[Register] EP7 FB {fb} for '{pendingEp7?.User}'");
            // Code 3 is an intermediate answer. The busy text updates and the status callback
            // reports it as good, but isRegistering stays set so the final 9778 envelope is still
            // routed here.
            if (fb == 3)
            {
                Progress(text);
                if (pendingRegStatus != null) pendingRegStatus(text, true);
                return;
            }
            RanLoginBusy.Hide();
            flowState = LoginFlowState.Idle;   // the answer ends the wait for a version reply
            // Status, success and user are captured first because EndRegisterEp7 below clears the
            // pending fields.
            var status = pendingRegStatus;
            var success = pendingRegSuccess;
            var user = pendingEp7?.User;
            if (status != null) status(text, fbGood);
            // Code 6 completes the registration: the new id goes into the login field, the session
            // is closed, an alert shows the server's text, and onSuccess runs last.
            if (fb == 6)
            {
                if (usernameField != null && !string.IsNullOrEmpty(user)) usernameField.text = user;
                usernameInput = user;     // the user logs in with the new account
                EndRegisterEp7();
                RanLoginAlert.Show(RanGameWord.Get("RAN_REGISTER_WINDOW"), text);
                if (success != null) success();
                return;
            }
            // Any other code is final. Clearing isRegistering stops later 9778 envelopes from
            // being routed to this handler.
            isRegistering = false;
        }

        private void SendRegisterRequest()
        {
            // Needs both pending values, so an EP7 attempt (pendingRegPass null) never sends
            // through here.
            if (string.IsNullOrEmpty(pendingRegUser) || string.IsNullOrEmpty(pendingRegPass)) return;
            Progress(Tr.F("กำลังส่งคำขอสมัครสมาชิก '{0}'...", pendingRegUser));

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    // Same layout as SendLoginRequest: int 0, a 7-byte encrypted empty block,
                    // password then id in 21 bytes each, the encrypted 13-byte key, and both
                    // versions.
                    writer.Write((int)0);
                    writer.Write(RanTeaCipher.EncryptFixedString("", 7));
                    writer.Write(RanTeaCipher.EncryptFixedString(pendingRegPass, 21));
                    writer.Write(RanTeaCipher.EncryptFixedString(pendingRegUser, 21));
                    writer.Write(RanTeaCipher.EncryptFixedBytes(encryptKey, 13));
                    writer.Write(launcherVersion);
                    writer.Write(gameVersion);
                }

                byte[] payload = ms.ToArray();

                // Account sign-up request, type 9112
                byte[] packet = PacketHandler.CreatePacket(9112, payload);
                NetworkManager.Instance.SendData(packet);
            }
        }

        /// <summary>
        /// The checks run in order: an expected agent switch, a disabled controller, then the
        /// one-shot ignore window. Only a drop that passes all three releases the loading screen
        /// and reports a failure.
        /// </summary>
        private void HandleDisconnected()
        {
            // Expected mid-handshake close while switching to the game server: nothing to report.
            if (flowState == LoginFlowState.ConnectingAgent)
                return;
            // In the world (this object disabled) a drop is RanConnectionWatch's and RanReconnect's to handle.
            if (!enabled)
                return;

            // The window swallows one drop and is then closed, so a second, real drop still
            // reports.
            if (Time.realtimeSinceStartup < ignoreDisconnectUntil)
            {
                ignoreDisconnectUntil = 0f;
                return;
            }
            Debug.Log($"[login] disconnected in state {flowState}");
            // The loading screen is released only if it is holding, so a drop behind it lands on a
            // usable login page.
            if (RanLoadingScreen.IsHolding)
            {
                RanLoadingScreen.Release();
                LoginSceneBuilder.ShowLoginPage();
            }

            Fail(Tr.T("เชื่อมต่อไม่สำเร็จ"),
                Tr.T("หลุดการเชื่อมต่อจากเซิร์ฟเวอร์ กรุณาลองใหม่อีกครั้ง"));
            flowState = LoginFlowState.Idle;
        }

        private void HandleConnectionFailed(string message)
        {
            // A failure during the login-server steps returns to the login page.
            if (flowState == LoginFlowState.LoginServerVersion
                || flowState == LoginFlowState.LoginServerLogin
                || flowState == LoginFlowState.WaitingServerList)
            {
                RanLoadingScreen.Release();
                LoginSceneBuilder.ShowLoginPage();
            }
            Debug.LogWarning($"[login] connect failed: {message} (state: {flowState})");
            Fail(Tr.T("เชื่อมต่อไม่สำเร็จ"), Tr.T("เชื่อมต่อเซิร์ฟเวอร์ไม่สำเร็จ กรุณาตรวจสอบอินเทอร์เน็ตแล้วลองใหม่"));
            flowState = LoginFlowState.Idle;
            // Any pending automatic join from a transfer or reconnect is cancelled together with
            // the failed connection.
            ClearTransfer();
        }

        // ------------------- channel transfer (event onto another channel) -------------------

        /// <summary>Switch to another agent for an event and log that character in there automatically.</summary>
        public void BeginChannelTransfer(GameSession.ChannelTransfer t)
        {
            // A null transfer is ignored. Otherwise gameServers is rebuilt as a single entry, so
            // ConnectToSelectedAgent(0) targets the new host. The agent login answer then requests
            // the character list, and ShowCharacterListPage joins transferChaNum with the
            // remembered pin.
            if (t == null) return;
            enabled = true;  // may be re-entering a hidden login panel
            // The old agent's close, queued for the main thread, lands inside this window.
            ignoreDisconnectUntil = Time.realtimeSinceStartup + 3f;
            enterGameRequested = false;
            versionAccepted = false;
            loginRequestSent = false;
            // The session's stored credentials are reused for the agent login on the new channel.
            usernameInput = GameSession.Account;
            passwordInput = GameSession.Password;
            transferChaNum = t.ChaNum;
            transferPin = GameSession.LastPin;

            gameServers.Clear();
            gameServers.Add(new GameServerInfo
            {
                ip = t.Host, port = t.Port, group = t.WorldGroup,
                channel = t.ChannelNo, pk = t.Pk, name = t.Name,
                currentUsers = 0, maxUsers = 0, isNew = false
            });

            bool viaEvent = !string.IsNullOrEmpty(t.EventId) && t.EventId.StartsWith("ch:", StringComparison.Ordinal);
            SetStatus(viaEvent
                ? Tr.F("กำลังย้ายไปชาแนล {0}...", t.ChannelNo)
                : Tr.F("กำลังย้ายไปชาแนล {0} เพื่อเข้าร่วมกิจกรรม...", t.ChannelNo));

            // connect on the next frame
            StartCoroutine(ConnectAfterFrame());
        }

        private IEnumerator ConnectAfterFrame()
        {
            // One frame passes before connecting, so the current call returns first and the old
            // agent's close is processed inside the ignore window set above.
            yield return null;
            ConnectToSelectedAgent(0);
        }

        /// <summary>Reconnect after being logged off by the server: the SAME agent if it comes back, else pick from the list.</summary>
        public void BeginReconnect(int chaNum, int worldGroup, int channelNo)
        {
            // Unlike a transfer, this goes back through the login server: ConnectLoginServer runs
            // the full login, and ShowServerSelect uses reconnectChannel and reconnectGroup to
            // skip the server page.
            enabled = true;
            enterGameRequested = false;
            versionAccepted = false;
            loginRequestSent = false;
            // Both lists are cleared so that the reconnect matches only channels from the fresh
            // server list.
            characterRows.Clear();
            gameServers.Clear();

            // Log back in as THE SAME account, with the credentials held in memory this session;
            // if they are gone, give up rather than log into a different account.
            if (string.IsNullOrEmpty(GameSession.Account) || string.IsNullOrEmpty(GameSession.Password))
            {
                Debug.LogWarning("[Reconnect] ไม่มีไอดี/รหัสในหน่วยความจำ - ต่อใหม่อัตโนมัติไม่ได้");
                return;
            }
            usernameInput = GameSession.Account;
            passwordInput = GameSession.Password;

            // The target channel and group are kept until ShowServerSelect either finds the
            // channel or gives up.
            reconnectChannel = channelNo;
            reconnectGroup = worldGroup;
            transferChaNum = chaNum;        // the login flow auto-joins the character
            transferPin = GameSession.LastPin;
            ignoreDisconnectUntil = Time.realtimeSinceStartup + 3f;  // the old agent's close must not land us on the login page
            loginRetries = 0;
            SetStatus(Tr.T("กำลังเชื่อมต่อใหม่..."));
            ConnectLoginServer();
        }

        /// <summary>
        /// A value of 0 means no reconnect target. A reconnectGroup of 0 or less matches a channel
        /// of that number in any group.
        /// </summary>
        private int reconnectChannel;
        private int reconnectGroup;

        /// <summary>
        /// Also called by BackToLoginPage and ClearTransfer, so a cancelled login cannot later jump
        /// into a channel.
        /// </summary>
        private void ClearReconnect()
        {
            reconnectChannel = 0;
            reconnectGroup = 0;
        }

        /// <summary>
        /// Always drops the reconnect target. The automatic join is cancelled, and the loading
        /// screen held for it released, only when a transfer or a pending session transfer exists.
        /// </summary>
        private void ClearTransfer()
        {
            ClearReconnect();
            if (transferChaNum == 0 && GameSession.PendingTransfer == null) return;
            transferChaNum = 0;
            GameSession.PendingTransfer = null;
            GameSession.PendingEventAction = null;
            RanLoadingScreen.Release();
        }

        /// <summary>
        /// Example: with five lines already held, a sixth is inserted at the top and the oldest
        /// removed, so statusText shows the latest five, newest first.
        /// </summary>
        private void SetStatus(string message)
        {
            // Prepend Server IP and Port to status lines for easy verification
            string ipTag = NetworkManager.Instance != null
                ? $"{NetworkManager.Instance.serverIp}:{NetworkManager.Instance.serverPort}"
                : "No-IP";

            // Tag each line with the wall-clock time.
            string stamped = $"[{DateTime.Now:HH:mm:ss}] {message}";
            // Always mirror status into the Unity log.
            Debug.Log($"[RAN Status] [{ipTag}] {stamped}");

            statusHistory.Insert(0, stamped);
            if (statusHistory.Count > 5) statusHistory.RemoveAt(statusHistory.Count - 1);
            if (statusText != null) statusText.text = string.Join("\n", statusHistory);
        }

        // ----------- modal UX: spinner while working, alert dialog when it fails -----------

        private void Fail(string title, string message)
        {
            // Every failure both records the status line and opens a modal alert.
            SetStatus(message);
            RanLoginAlert.Show(title, message);
        }

        /// <summary>
        /// Progress messages only update the status line and the busy panel; they never raise an
        /// alert.
        /// </summary>
        private void Progress(string message)
        {
            SetStatus(message);
            // A login=5 wait shows its own notice; the loading screen already explains itself.
            if (login5Waiting || RanLoadingScreen.IsShowing) RanLoginBusy.Hide();
            else RanLoginBusy.Show(message);
        }

        /// <summary>The busy panel's limit fired without a reply: a silent login/handshake step returns to the login page.</summary>
        private void OnBusyStuck()
        {
            // Catches a destroyed controller still reachable through the static OnStuck hook;
            // Unity's == reports a destroyed object as null.
            if (this == null) return;
            Debug.LogWarning($"[login] busy modal stuck in state {flowState} " +
                             $"(enterGameRequested={enterGameRequested})");
            // A stuck handshake step returns fully to the login page. Any other state (such as a
            // stuck join) only clears the join markers and alerts, so the player stays on the same
            // page.
            if (flowState == LoginFlowState.LoginServerVersion ||
                flowState == LoginFlowState.LoginServerLogin ||
                flowState == LoginFlowState.WaitingServerList ||
                flowState == LoginFlowState.ConnectingAgent ||
                flowState == LoginFlowState.AgentVersion ||
                flowState == LoginFlowState.AgentLogin)
            {
                LoginStepTimedOut(Tr.T("เซิร์ฟเวอร์ไม่ตอบสนอง กรุณาลองใหม่อีกครั้ง"));
                return;
            }
            enterGameRequested = false;
            joinSentAt = 0f;
            Fail(Tr.T("เชื่อมต่อไม่สำเร็จ"),
                Tr.T("เซิร์ฟเวอร์ไม่ตอบสนอง กรุณาลองใหม่อีกครั้ง"));
        }

        /// <summary>
        /// Runs on every connect, for the login server and for a separate agent socket, and is
        /// called directly on a shared tunnel. Payload: launcher code, game version and platform
        /// code as 4-byte ints at 0, 4 and 8, the summary length as a ushort at 12, and the summary
        /// from 14. Example: a 120-byte summary gives a 134-byte payload with 120 at offset 12.
        /// </summary>
        private void SendVersionCheck()
        {
            Progress(Tr.T("กำลังตรวจสอบเวอร์ชัน..."));
            Debug.Log("LoginServer connected. Sending version check packet...");

            byte[] payload = Encoding.UTF8.GetBytes(DeviceSummary());
            // The summary is capped at 400 bytes; the ushort length is taken after the cut, so it
            // always matches the bytes that follow.
            if (payload.Length > 400) Array.Resize(ref payload, 400);
            byte[] customPayload = new byte[14 + payload.Length];
            // The length offset is ENCRYPT_KEY, whose value is 12, right after the three 4-byte
            // fields written below.
            Array.Copy(BitConverter.GetBytes((ushort)payload.Length), 0, customPayload, ENCRYPT_KEY, 2);
            Array.Copy(payload, 0, customPayload, 14, payload.Length);
            // Field 1: launcher version, 201 for a current executable, else 200
            Array.Copy(BitConverter.GetBytes(PcExeIsCurrent() ? 201 : 200), 0, customPayload, 0, 4);

            // Field 2: Game version
            Array.Copy(BitConverter.GetBytes(gameVersion), 0, customPayload, 4, 4);

            // Field 3: Platform code (see PlatformCode)
            Array.Copy(BitConverter.GetBytes(PlatformCode()), 0, customPayload, 8, 4);

            byte[] packet = PacketHandler.CreatePacket(110, customPayload);
            NetworkManager.Instance.SendData(packet);
        }

        // True when the application version is at least 2569.10.12.
        private static bool PcExeIsCurrent()
        {
            // An application version that does not parse as System.Version, such as one containing
            // letters, counts as not current and sends 200.
            return System.Version.TryParse(Application.version, out var v)
                && v >= new System.Version(2569, 10, 12);
        }

        /// <summary>
        /// Reconnects from scratch only if the login step is still waiting after the delay; if the
        /// user left that state meanwhile, the retry is dropped.
        /// </summary>
        private IEnumerator RetryLoginAfter(float seconds)
        {
            yield return new WaitForSecondsRealtime(seconds);
            if (flowState == LoginFlowState.LoginServerLogin)
            {
                ConnectLoginServer();
            }
        }

        /// <summary>
        /// Log back in to the login server to pick another world/channel.
        /// </summary>
        public void ReloginForServerList()
        {
            // Character-scoped panel state must not carry over to the next list.
            Ep1UserPanel.ResetSession();
            // Returns to the server list by logging in again with the session's credentials, under
            // a held loading screen. Without stored credentials it falls back to the login page
            // instead.
            enabled = true;
            enterGameRequested = false;
            characterRows.Clear();

            if (string.IsNullOrEmpty(GameSession.Account) || string.IsNullOrEmpty(GameSession.Password))
            {
                BackToLoginPage();
                return;
            }
            usernameInput = GameSession.Account;
            passwordInput = GameSession.Password;

            // The current agent socket is closed by ConnectLoginServer; this window keeps that
            // close from being reported as a drop.
            ignoreDisconnectUntil = Time.realtimeSinceStartup + 3f;
            SetStatus(Tr.T("กำลังโหลดรายการเซิร์ฟเวอร์..."));
            RanLoadingScreen.Hold(Tr.T("กำลังโหลดรายการเซิร์ฟเวอร์..."));
            loginRetries = 0;
            ConnectLoginServer();
        }

        private void LoginStepTimedOut(string why)
        {
            // ClearTransfer runs before BackToLoginPage, which zeroes transferChaNum itself; in
            // that order the pending-transfer check can still see the transfer and release its
            // loading screen.
            ClearTransfer();
            BackToLoginPage();
            Fail(Tr.T("เชื่อมต่อไม่สำเร็จ"), why);
        }

        /// <summary>Back to a usable login page, closing any open connection.</summary>
        public void BackToLoginPage()
        {
            // Resets the flow, both lists, the automatic join and the reconnect target, closes any
            // socket as an expected disconnect, and shows an empty login page.
            flowState = LoginFlowState.Idle;
            loginRetries = 0;
            gameServers.Clear();
            characterRows.Clear();
            transferChaNum = 0;
            ClearReconnect();
            if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
            {
                ignoreDisconnectUntil = Time.realtimeSinceStartup + 3f;
                // an intentional close is not a connection drop
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }
            RanLoadingScreen.Release();
            RanLoginBusy.Hide();
            LoginSceneBuilder.ShowLoginPage();
            SetStatus(string.Empty);
        }

        /// <summary>
        /// Message 172 carries no payload. The server answers with one 173 per channel, each
        /// appended to gameServers, and a closing 174 that calls ShowServerSelect.
        /// </summary>
        private void RequestGameServerList()
        {
            flowState = LoginFlowState.WaitingServerList;
            stateStartedAt = Time.realtimeSinceStartup;
            Progress(Tr.T("กำลังโหลดรายการเซิร์ฟเวอร์..."));
            Debug.Log("Requesting game server list from LoginServer.");
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(172, null));
        }

        private void ShowServerSelect()
        {
            // Reconnecting to the SAME channel: skip the server-select page. If it is not
            // in the list, fall back to the normal page.
            if (reconnectChannel > 0)
            {
                // Joins the first channel matching the saved number (and the group, when one was
                // given) without drawing the page; the target is cleared before connecting so that
                // it is not used again.
                for (int i = 0; i < gameServers.Count; i++)
                {
                    if (gameServers[i].channel == reconnectChannel
                        && (reconnectGroup <= 0 || gameServers[i].group == reconnectGroup))
                    {
                        Debug.Log($"[Reconnect] เจอชาแนลเดิม (กลุ่ม {gameServers[i].group} ชาแนล {gameServers[i].channel}) - เข้าต่อเลย");
                        ClearReconnect();
                        ConnectToSelectedAgent(i);
                        return;
                    }
                }
                Debug.LogWarning($"[Reconnect] ไม่พบชาแนล {reconnectChannel} ในรายการเซิร์ฟ - กางหน้าเลือกเซิร์ฟตามปกติ");
                ClearReconnect();
            }

            // An empty list still shows the page, with no worlds and only a back button, so the
            // user is not left behind the loading screen.
            if (gameServers.Count == 0)
            {
                // The list came back empty — not a connection problem.
                Fail(Tr.T("แจ้งเตือน"),
                    Tr.T("ยังไม่มีเซิร์ฟเวอร์เกมเปิดให้เข้า กรุณาลองใหม่ภายหลัง"));
                RanLoadingScreen.Release();
                LoginSceneBuilder.ShowServerSelect(Array.Empty<LoginSceneBuilder.WorldEntry>(), null, BackToLoginPage);
                return;
            }

            // Channels are grouped into worlds by group number, in first-seen order, and the first
            // server of a group names the world. Example: entries (group 1, ch 1), (group 2, ch
            // 1), (group 1, ch 2) give world one with channels 1 and 2 and world two with channel
            // 1; each channel keeps its own gameServers index.
            var worlds = new List<LoginSceneBuilder.WorldEntry>();
            var byGroup = new Dictionary<int, LoginSceneBuilder.WorldEntry>();
            for (int i = 0; i < gameServers.Count; i++)
            {
                var server = gameServers[i];
                if (!byGroup.TryGetValue(server.group, out var world))
                {
                    world = new LoginSceneBuilder.WorldEntry
                    {
                        Name = string.IsNullOrEmpty(server.name) ? WorldBrandName : Tr.Server(server.name),
                        IsNew = server.isNew
                    };
                    byGroup[server.group] = world;
                    worlds.Add(world);
                }
                world.Channels.Add(DescribeChannel(server, i));
            }

            // SelectingServer has no timeout, so the page can stay open as long as the user needs.
            flowState = LoginFlowState.SelectingServer;
            SetStatus(RanGameWord.Get("SELECT_SERVER"));
            RanLoadingScreen.Release();
            RanLoginBusy.Hide();
            LoginSceneBuilder.ShowServerSelect(worlds, ConnectToSelectedAgent, BackToLoginPage);
        }

        private static LoginSceneBuilder.ChannelEntry DescribeChannel(GameServerInfo server, int serverIndex)
        {
            // Thai puts the channel number before the word.
            string channelWord = RanGameExtText.Get("SERVER_CHANNEL");
            // The PK marker is appended after the number in both label orders.
            string pk = server.pk ? " (PK)" : string.Empty;
            int load = ChannelState(server.currentUsers, server.maxUsers);
            // Open means neither Full nor in maintenance. Outside Thai, level 0 uses the literal
            // "Low" instead of the game word. ServerIndex is what the page passes back to
            // ConnectToSelectedAgent.
            return new LoginSceneBuilder.ChannelEntry
            {
                Label = Tr.IsThai ? $"{server.channel} {channelWord}{pk}" : $"{channelWord} {server.channel}{pk}",
                State = server.maintenance
                    ? Tr.F("ปิดปรับปรุง  {0}/{1}", server.currentUsers, server.maxUsers)
                    : $"{(Tr.IsThai || load != 0 ? RanGameWord.Get("SERVER_STATE", load) : "Low")}  {server.currentUsers}/{server.maxUsers}",
                StateColor = server.maintenance ? new Color(1f, 0.25f, 0.25f) :
                             load == 0 ? new Color(0.596f, 0.984f, 0.596f) :
                             load == 1 ? new Color(1f, 0.843f, 0f) : new Color(1f, 0.25f, 0.25f),
                Full = load == 3,
                Open = load < 3 && !server.maintenance,
                ServerIndex = serverIndex
            };
        }

        /// <summary>0 Low, 1 Medium, 2 High, 3 Full (green below 40%, amber below 70%, red above).</summary>
        private static int ChannelState(int current, int max)
        {
            // A max of 0 or less counts as Full, which also avoids dividing by zero. Example: 300
            // of 500 is 0.6, level 1; 480 of 500 is 0.96, Full.
            if (max <= 0) return 3;
            float fill = current / (float)max;
            if (fill < .39999998f) return 0;    // below 40%
            if (fill < .70f) return 1;          // 40-69%
            if (fill < .95f) return 2;          // 70-94%
            return 3;
        }

        private void ConnectToSelectedAgent(int serverIndex)
        {
            // Guards against a stale index if the list changed under the page.
            if (serverIndex < 0 || serverIndex >= gameServers.Count)
            {
                Fail(Tr.T("แจ้งเตือน"), Tr.T("เลือกเซิร์ฟเวอร์ไม่ถูกต้อง กรุณาเลือกใหม่"));
                return;
            }

            selectedServer = gameServers[serverIndex];
            // The channel and world are recorded in the session before connecting, so the world
            // can show them later.
            GameSession.SetChannel(
                selectedServer.channel, selectedServer.pk,
                string.IsNullOrEmpty(selectedServer.name) ? WorldBrandName : selectedServer.name,
                selectedServer.group);
            flowState = LoginFlowState.ConnectingAgent;
            string selectedHost = selectedServer.ip;
            int selectedPort = selectedServer.port;
            string currentUrl = NetworkManager.Instance.serverIp ?? string.Empty;
            // Over a WebSocket, the current URL replaces the advertised host; the advertised port
            // is kept.
            bool isWebSocket = currentUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) ||
                               currentUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);
            if (isWebSocket)
            {
                selectedHost = currentUrl;
            }
            // A local or private address advertised by the server means the agent sits behind
            // the same host we are already talking to.
            else if (string.IsNullOrEmpty(selectedHost) || selectedHost == "127.0.0.1" || selectedHost == "localhost"
                || selectedHost.StartsWith("192.168.") || selectedHost.StartsWith("10."))
            {
                selectedHost = currentUrl;
                if (NetworkManager.Instance.serverPort != 29001) selectedPort = NetworkManager.Instance.serverPort;
            }

            // When the target equals the live socket, the agent handshake runs on that socket:
            // SendVersionCheck is called directly because no new OnConnected will fire, and the
            // version answer then arrives outside LoginServerVersion and moves to AgentVersion.
            if (NetworkManager.Instance.IsConnected
                && selectedHost == NetworkManager.Instance.serverIp && selectedPort == NetworkManager.Instance.serverPort)
            {
                Debug.Log($"[LoginUI] Single-port tunnel connection active ({selectedHost}:{selectedPort}). Starting Agent handshake on same socket...");
                Progress(Tr.T("กำลังเชื่อมต่อเซิร์ฟเวอร์เกม..."));
                flowState = LoginFlowState.ConnectingAgent;
                versionAccepted = false;
                loginRequestSent = false;
                Array.Clear(encryptKey, 0, encryptKey.Length);
                SendVersionCheck();
            }
            else
            {
                Progress(Tr.T("กำลังเชื่อมต่อเซิร์ฟเวอร์เกม..."));
                // The close happens in ConnectingAgent, which HandleDisconnected ignores, so
                // switching sockets shows no failure.
                NetworkManager.Instance.Disconnect();
                versionAccepted = false;
                loginRequestSent = false;
                Array.Clear(encryptKey, 0, encryptKey.Length);
                NetworkManager.Instance.ConnectToServer(selectedHost, selectedPort);
            }
        }

        /// <summary>
        /// The same bytes go to the login server and to the agent. The key part is whatever
        /// encryptKey holds: ConnectLoginServer clears it, and 283 fills it once on the agent.
        /// Message 222, answered by 223.
        /// </summary>
        private void SendLoginRequest()
        {
            // Sends only after a version answer, and only once per handshake.
            if (!versionAccepted || loginRequestSent)
            {
                return;
            }

            loginRequestSent = true;
            Progress(Tr.T("กำลังเข้าสู่ระบบ..."));
            Debug.Log("Sending Login Request...");
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    writer.Write((int)0);
                    writer.Write(RanTeaCipher.EncryptFixedString("", 7));
                    writer.Write(RanTeaCipher.EncryptFixedString(passwordInput, 21));
                    // The password goes before the id, each encrypted into a fixed 21-byte block.
                    writer.Write(RanTeaCipher.EncryptFixedString(usernameInput, 21));
                    writer.Write(RanTeaCipher.EncryptFixedBytes(encryptKey, 13));
                    writer.Write(launcherVersion);
                    writer.Write(gameVersion);
                }

                byte[] payload = ms.ToArray();
                byte[] packet = PacketHandler.CreatePacket(222, payload);
                NetworkManager.Instance.SendData(packet);
            }
        }

        private void WriteFixedString(BinaryWriter writer, string value, int length)
        {
            // Copies ASCII bytes into a zero-filled block and always keeps at least one trailing
            // zero. Example: "abc" at length 4 writes 61 62 63 00, and "abcde" at length 4 is cut
            // to "abc".
            byte[] raw = Encoding.ASCII.GetBytes(value);
            byte[] data = new byte[length];
            int copyLength = Math.Min(raw.Length, length - 1);
            Array.Copy(raw, data, copyLength);
            writer.Write(data);
        }

        /// <summary>
        /// Single dispatcher for everything PacketHandler delivers while enabled. Each recognised
        /// type ends in a return, and any other type falls through and is ignored.
        /// </summary>
        private void HandlePackets(uint msgType, byte[] payload)
        {
            Debug.Log($"Received Packet type: {msgType} with payload size: {(payload != null ? payload.Length : 0)}");

            // Any of the three version answers marks the version as accepted; which server sent it
            // is inferred from flowState.
            if (msgType == 110 || msgType == 113 || msgType == 114)
            {
                versionAccepted = true;
                if (flowState == LoginFlowState.LoginServerVersion)
                {
                    // Registration rides its own version answer.
                    if (isRegistering)
                    {
                        // Idle stops Update's version timeout while the registration answer is
                        // awaited.
                        flowState = LoginFlowState.Idle;
                        if (pendingEp7 != null) SendEp7Register(); else SendRegisterRequest();
                        return;
                    }
                    Debug.Log($"LoginServer version response received. msgType={msgType}");
                    flowState = LoginFlowState.LoginServerLogin;
                    stateStartedAt = Time.realtimeSinceStartup;
                    loginRequestSent = false;
                    SendLoginRequest();
                }
                else
                {
                    // The agent accepted the version; the login is sent only after its key arrives
                    // in 283.
                    flowState = LoginFlowState.AgentVersion;
                    Progress(Tr.T("กำลังเชื่อมต่อเซิร์ฟเวอร์เกม..."));
                    Debug.Log("Agent version check OK.");
                    loginRequestSent = false;
                }

                return;
            }

            if (msgType == 223)
            {
                // A result shorter than 4 bytes reads as -1, which counts as a failure.
                int result = payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : -1;
                Debug.Log($"Received login feedback result: {result} (state {flowState})");

                // A refusal may carry a length-prefixed UTF-8 reason from the server.
                bool alerted = false;
                if (!IsLoginSuccess(result) && payload.Length >= 6)
                {
                    // Layout: result int, ushort text length at 4, text from 6. Example: a 10-byte
                    // payload with length 4 shows bytes 6–9; a length of 5 fails 6+5 <= 10 and the
                    // default alert is shown instead.
                    int n = BitConverter.ToUInt16(payload, 4);
                    if (n > 0 && 6 + n <= payload.Length)
                    {
                        // Result 14 gets the email-verification title; every other refusal with a
                        // reason gets the suspension title.
                        RanLoginAlert.Show(result == 14 ? Tr.T("ยังไม่ได้ยืนยันอีเมล") : Tr.T("บัญชีถูกระงับ"),
                            Encoding.UTF8.GetString(payload, 6, n));
                        alerted = true;
                    }
                }

                if (!IsLoginSuccess(result))
                {
                    loginRequestSent = false;
                    // Result 9 on the login server is retried up to 4 times, 6 s apart, through a
                    // fresh connection; on the agent, or after the fourth retry, it fails like any
                    // refusal.
                    if (result == 9 && flowState == LoginFlowState.LoginServerLogin && loginRetries < 4)
                    {
                        loginRetries++;
                        Progress(Tr.F("เพิ่งเข้าสู่ระบบไปเมื่อครู่ ระบบจะลองเชื่อมต่อใหม่ให้เอง... ({0}/4)", loginRetries));
                        StartCoroutine(RetryLoginAfter(6f));
                        return;
                    }
                    // Result 5 enters the bounded retry ladder only on lite pages; elsewhere, or
                    // once the ladder gives up, it is reported like any other refusal.
                    if (result == 5 && flowState == LoginFlowState.LoginServerLogin && RanPage.IsLite && TryRetryLogin5())
                        return;
                    if (RanPage.IsLite && login5Waiting) EndLogin5Wait();
                    if (selfTestFeed) SelfTestLoginState = "fail:" + result;
                    // A refusal wipes the password and starts the short lockout that OnClickLogin
                    // checks.
                    if (passwordField != null) passwordField.text = string.Empty;
                    passwordInput = string.Empty;
                    loginLockedUntil = Time.realtimeSinceStartup + LoginLockSeconds;
                    ClearTransfer();
                    RanLoadingScreen.Release();
                    // The refusal ends the login step: the state, the busy panel and the socket go with it.
                    if (flowState == LoginFlowState.LoginServerLogin) BackToLoginPage();
                    SetStatus(DescribeLoginFailure(result));
                    if (!alerted) RanLoginAlert.Show(Tr.T("เข้าสู่ระบบไม่สำเร็จ"), DescribeLoginFailure(result));
                    return;
                }

                // Success resets the retry count and ends any login=5 wait.
                loginRetries = 0;
                if (RanPage.IsLite && login5Waiting) EndLogin5Wait();
                // Self-test answers stop before any payload beyond the result is read and before
                // any request is sent.
                if (selfTestFeed)
                {
                    SelfTestLoginState = "success";
                    return;
                }
                // The second-password mode is updated only when the answer is at least 8 bytes
                // long; a shorter answer keeps the previous mode.
                if (payload.Length >= 8)
                {
                    use2ndPass = BitConverter.ToInt32(payload, 4);
                    if (use2ndPass != 0)
                        Debug.Log($"[RAN Net] account uses a second password (mode {use2ndPass}).");
                }
                if (flowState == LoginFlowState.LoginServerLogin)
                {
                    // Credentials are stored only after the login server accepts them; reconnect,
                    // relogin and the delete fallback read them from GameSession later.
                    GameSession.SetCredentials(usernameInput, passwordInput);
                    Progress(Tr.T("กำลังโหลดรายการเซิร์ฟเวอร์..."));
                    RequestGameServerList();
                    return;
                }
                // An accepted agent login leads straight to the character list request.
                flowState = LoginFlowState.CharacterSelect;
                Progress(Tr.T("กำลังโหลดตัวละคร..."));
                RequestCharacterBaseList();
                return;
            }

            // Cross-server battle redirect: move the character to the advertised host.
            if (msgType == 9912)
            {
                // A redirect missing its host or port is ignored.
                var redirect = RanXWarClient.ParseRedirect(payload);
                if (redirect.Port > 0 && !string.IsNullOrEmpty(redirect.Host))
                {
                    enterGameRequested = false;
                    // A channel transfer to the advertised host with the last joined character, so
                    // the player is joined there automatically.
                    BeginChannelTransfer(new GameSession.ChannelTransfer
                    {
                        Host = redirect.Host, Port = redirect.Port,
                        ChannelNo = 0, Pk = true, Name = redirect.Name,
                        WorldGroup = GameSession.WorldGroup,
                        ChaNum = pendingJoinChaNum, EventId = redirect.EventId
                    });
                    SetStatus(redirect.EventId == "xwar"
                        ? Tr.T("ตัวละครอยู่ในไฟฟ้าข้ามเซิร์ฟ - กำลังพากลับเข้าสนาม...")
                        : Tr.T("ไฟฟ้าข้ามเซิร์ฟจบแล้ว - กำลังพากลับเซิร์ฟของคุณ..."));
                }
                return;
            }

            // Only envelopes arriving during an EP7 attempt are examined, and only the register
            // answer or the route-off envelope is taken; others fall through.
            if (msgType == 9778 && isRegistering && pendingEp7 != null && payload != null && payload.Length >= 2)
            {
                ushort inner = BitConverter.ToUInt16(payload, 0);
                if (inner == Ep7RegisterMsgActionFb || inner == 7401)
                {
                    HandleEp7RegisterEnvelope(payload);
                    return;
                }
            }

            if (msgType == 9113)
            {
                // A missing or short payload counts as failure (1); only 0 is success.
                int regResult = payload != null && payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : 1;
                isRegistering = false;
                if (regResult == 0)
                {
                    // Success is shown through Fail because Fail is the routine that opens the
                    // alert dialog.
                    Fail(Tr.T("สมัครสมาชิก"), Tr.F("Account '{0}' registered successfully! (สมัครสมาชิกสำเร็จแล้ว)", pendingRegUser));
                    Debug.Log("[Register] Account '" + pendingRegUser + "' created successfully.");
                    pendingRegSuccess?.Invoke();
                    return;
                }
                Fail(Tr.T("สมัครสมาชิก"), Tr.T("Registration failed. Account may already exist. (สมัครสมาชิกไม่สำเร็จ หรือมีไอดีนี้แล้ว)"));
                return;
            }

            // The login server's own key is deliberately discarded; only a key arriving in an
            // agent state is stored.
            if (msgType == 283)
            {
                // The login server's own key is not used; only the agent's key matters.
                if (flowState == LoginFlowState.LoginServerVersion ||
                    flowState == LoginFlowState.WaitingServerList)
                {
                    Debug.Log("LoginServer encrypt key received. Ignoring until AgentServer connection.");
                    return;
                }
                
                if (flowState != LoginFlowState.ConnectingAgent &&
                    flowState != LoginFlowState.AgentVersion &&
                    flowState != LoginFlowState.AgentLogin)
                {
                    Debug.Log($"Encrypt key received in unexpected state {flowState}. Ignored.");
                    return;
                }

                // The key is cleared, then filled with up to 13 bytes. A shorter payload leaves
                // the rest zero, and a longer one is cut.
                Array.Clear(encryptKey, 0, encryptKey.Length);
                if (payload != null && payload.Length != 0)
                {
                    Array.Copy(payload, encryptKey, Math.Min(payload.Length, encryptKey.Length));
                }

                // Receiving the agent key triggers the agent login right away.
                flowState = LoginFlowState.AgentLogin;
                Progress(Tr.T("กำลังตรวจสอบไอดีและรหัสผ่าน..."));
                Debug.Log("Received login encrypt key.");
                loginRequestSent = false;
                SendLoginRequest();
                return;
            }

            if (msgType == 173)
            {
                // Entries are appended without deduplication, in arrival order.
                var info = ParseGameServerInfo(payload);
                gameServers.Add(info);
                Debug.Log($"Server listed: {info.ip}:{info.port} group={info.group} channel={info.channel} users={info.currentUsers}/{info.maxUsers}");
                return;
            }

            if (msgType == 174)
            {
                ShowServerSelect();
                return;
            }

            if (msgType == 322)
            {
                Debug.Log($"Received character info packet ({payload.Length} bytes). MsgPack detail parser pending.");
                return;
            }

            if (msgType == 323)
            {
                ShowCharacterListPage();
                return;
            }

            if (msgType == 286)
            {
                HandleCreateCharacterFeedback(payload);
                return;
            }

            if (msgType == 288)
            {
                HandleDeleteCharacterFeedback(payload);
                return;
            }

            if (msgType == 336)
            {
                if (PacketHandler.Instance != null)
                    PacketHandler.Instance.DropTrailingFieldPackets = true;
                HandleCharacterJoinFeedback(payload);
                return;
            }

            // The character list answer redraws the lobby and may trigger an automatic join.
            if (msgType == 309)
            {
                ParseCharacterBaseList(payload);
                return;
            }

            // The server rejected the second password typed while entering a game.
            if (msgType == 346)
            {
                HandleSecondPasswordRefused(payload);
                return;
            }
        }

        /// <summary>The server refused the second password. -3 means too many wrong tries: say so;
        /// otherwise ask for the pin again so the user can retype it or go back.</summary>
        private void HandleSecondPasswordRefused(byte[] payload)
        {
            // A missing result reads as -2, which takes the retry path. -3 ends with the
            // locked-out text; any other value shows the refused text and reopens the pad for the
            // character that was being joined.
            int result = payload != null && payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : -2;
            enterGameRequested = false;
            LoginSceneBuilder.HidePinPad();
            if (result == -3)
            {
                Fail(Tr.T("แจ้งเตือน"), RanGameExtText.Get("CHARACTERSTAGE_18"));
                Debug.LogWarning("[RAN Net] CHARJOIN_2NDPASS: locked out.");
                return;
            }
            Fail(Tr.T("แจ้งเตือน"), RanGameExtText.Get("CHARACTERSTAGE_17"));
            if (TryGetCharacterByDbNum(pendingJoinChaNum, out var entry)) AskForPin(entry);
        }

        private void HandleCreateCharacterFeedback(byte[] payload)
        {
            Debug.Log($"[RAN Net] CHA_NEW_FB raw ({payload?.Length ?? 0} bytes): "
                      + (payload != null ? BitConverter.ToString(payload).Replace("-", "") : "null"));
            // A packet that cannot be parsed gets its own alert and leaves the current list
            // unchanged.
            if (!CreateCharacterPackets.TryParseCreateCharacterResult(payload, out var result))
            {
                Fail(Tr.T("สร้างตัวละคร"), Tr.T("เซิร์ฟเวอร์ตอบการสร้างตัวละครผิดรูปแบบ กรุณาลองใหม่"));
                return;
            }

            Debug.Log($"[RAN Net] CHA_NEW_FB: result={result.Result} ({result.Code}) " +
                      $"chaNum={result.CharacterDbNumber} remain={result.RemainingSlots}");
            // The result packet carries the server's own remaining-slot count.
            if (payload != null && payload.Length >= 10)
                Ep1UserPanel.ChaRemain = result.RemainingSlots;
            if (!result.IsSuccess)
            {
                Fail(Tr.T("สร้างตัวละครไม่สำเร็จ"), result.DescribeResult());
                return;
            }

            Progress(result.DescribeResult() + " " + Tr.T("กำลังโหลดรายชื่อตัวละครใหม่..."));
            // After a successful creation the list is cleared and requested again; the 309 answer
            // redraws the page with the new character.
            characterRows.Clear();
            RequestCharacterBaseList();
        }
        private bool IsLoginSuccess(int result)
        {
            return result == 0;
        }

        /// <summary>
        /// Retries 1 to 5 wait 3, 6, 10, 15 and 20 s (54 s in total); every further retry waits
        /// Login5DelayAfter, 30 s, until 360 s have passed since the first login=5 of the wait.
        /// </summary>
        private static readonly float[] Login5Delays = { 3f, 6f, 10f, 15f, 20f };

        /// <summary>
        /// Starts — or continues — the bounded login=5 wait. Returns false once the
        /// ceiling passed, so the ordinary login=5 failure is reported.
        /// </summary>
        private bool TryRetryLogin5()
        {
            // The first login=5 starts the wait and its clock; later ones within the same wait
            // keep counting from that start.
            float now = Time.realtimeSinceStartup;
            if (!login5Waiting)
            {
                login5Waiting = true;
                login5StartedAt = now;
                login5Retries = 0;
            }

            float elapsed = now - login5StartedAt;
            // The longest wait reached is kept as a runtime counter.
            RanRuntimeCounters.Max(RanCounter.Login5WaitSecMax, Mathf.FloorToInt(elapsed));
            // Past the ceiling it returns false, and the caller reports the ordinary login=5
            // failure, which also ends the wait.
            if (elapsed >= Login5MaxWaitSec) return false;

            login5Retries++;
            RanRuntimeCounters.Inc(RanCounter.Login5Retry);
            RanPage.Mark("login5:" + login5Retries);
            // Example: the 6th retry is beyond the five-entry table, so its gap is 30 s.
            float gap = login5Retries <= Login5Delays.Length
                ? Login5Delays[login5Retries - 1]
                : Login5DelayAfter;

            string why = Tr.T("บัญชียังค้างอยู่ในเซิร์ฟเวอร์ กำลังเชื่อมต่อใหม่ให้อัตโนมัติ (รอได้สูงสุดประมาณ 5 นาที)");
            SetStatus(why);
            if (selfTestFeed)
            {
                // Observe the automated proof's own steps — no page switching, no timers.
                SelfTestLoginState = "retry:" + login5Retries;
                return true;
            }
            // Only the first retry switches pages; later retries just refresh the notice.
            if (login5Retries == 1)
            {
                // Release the loading screen first so the login page underneath is visible.
                RanLoadingScreen.Release();
                LoginSceneBuilder.ShowLoginPage();
            }
            RanLoginBusy.Hide();
            LoginSceneBuilder.ShowLoginWaitNotice(why, CancelLogin5Wait);
            // The coroutine captures the current generation, so ending the wait makes it exit
            // without reconnecting.
            StartCoroutine(RetryLogin5After(gap, login5Generation));
            return true;
        }

        /// <summary>
        /// Re-enter the same pipeline a fresh press goes through (ConnectLoginServer),
        /// unless the wait ended some other way meanwhile.
        /// </summary>
        private IEnumerator RetryLogin5After(float seconds, int generation)
        {
            yield return new WaitForSecondsRealtime(seconds);
            if (generation != login5Generation || !login5Waiting) yield break;  // ended or superseded meanwhile
            // The flow must still be in the login step, so a user who moved on is not pulled back.
            if (flowState != LoginFlowState.LoginServerLogin) yield break;
            ConnectLoginServer();
        }

        private void EndLogin5Wait()
        {
            login5Waiting = false;
            login5Retries = 0;
            // Every end of a wait advances the generation, so only a coroutine started during the
            // current wait can reconnect.
            login5Generation++;   // kills any retry coroutine still in flight from this wait
            if (!selfTestFeed) LoginSceneBuilder.HideLoginWaitNotice();
        }

        /// <summary>The wait's own back button: stop waiting and return to the login page.</summary>
        private void CancelLogin5Wait()
        {
            // The wait's cancel button ends the wait first, then resets to the login page and
            // closes the socket.
            EndLogin5Wait();
            BackToLoginPage();
        }

        /// <summary>Synthesize one arriving login answer through the same HandlePackets path the live connection uses.</summary>
        internal static void SelfTestFeedLoginResult(int result)
        {
            // No proof requested -> feed nothing.
            if (RanPage.SelfTestJson == "null") { SelfTestLoginState = "off"; return; }
            // Forces LoginServerLogin, runs HandlePackets with a 4-byte result, then restores the
            // earlier state unless a login=5 wait continues. On a lite page, result 5 sets
            // "retry:1", then "retry:2" on the next call; result 0 ends the wait and sets
            // "success"; any other refusal sets "fail:" plus the code.
            var ui = Instance;
            if (ui == null) { SelfTestLoginState = "nocontroller"; Debug.LogWarning("[selftest] SelfTestFeedLoginResult: no LoginUIController in the scene."); return; }
            // Only the FIRST answer captures the flow state the proof was entered from.
            if (!ui.login5Waiting) selfTestFlowBefore = ui.flowState;
            ui.flowState = LoginFlowState.LoginServerLogin;
            selfTestFeed = true;
            // The synthetic payload holds only the result, so no reason text or second-password
            // mode is read from it.
            try { ui.HandlePackets(223, BitConverter.GetBytes(result)); }
            catch (Exception ex) { SelfTestLoginState = "fail:exception"; Debug.LogException(ex); }
            finally
            {
                selfTestFeed = false;
                // A login=5 retry keeps waiting; anything else restores the captured flow state.
                if (!ui.login5Waiting) ui.flowState = selfTestFlowBefore;
            }
        }

        /// <summary>
        /// Any code not listed, including a wrong id or password, gets the generic text followed by
        /// KeyboardHint.
        /// </summary>
        private string DescribeLoginFailure(int result)
        {
            switch (result)
            {
                case 2: return Tr.T("หมดเวลาเข้าสู่ระบบ กรุณาล็อกอินใหม่อีกครั้ง");
                case 5: return Tr.T("บัญชีนี้กำลังออนไลน์อยู่ - ถ้าเพิ่งหลุดจากเกม รอสักครู่แล้วลองใหม่");
                case 6: return Tr.T("บัญชีนี้ถูกระงับการใช้งาน");
                case 9: return Tr.T("เพิ่งเข้าสู่ระบบไปเมื่อครู่ กรุณารอประมาณ 20 วินาทีแล้วลองใหม่");
                case 10: return Tr.T("อยู่ในช่วงทดสอบแบบจำกัดสิทธิ์ — ไอดีของคุณยังไม่ได้รับสิทธิ์เข้าเล่น ติดตามประกาศที่เพจ GALDEZO");
                case 11: return Tr.T("ชาแนลนี้เต็มแล้ว กรุณาเลือกชาแนลอื่น");
                case 12: return Tr.T("ชาแนลนี้ปิดอยู่ กรุณาเลือกชาแนลอื่น");
                // Unverified account: verification happens on the website.
                case 14: return Tr.F("ไอดีนี้ยังไม่ได้ยืนยันอีเมล กรุณากดลิงก์ในอีเมล หรือส่งใหม่ที่ {0}/account/verify", "galdezo-online.example");
                case 13: return Tr.F("เซิร์ฟเวอร์ปิดปรับปรุงชั่วคราว รอประกาศเปิดอีกครั้งที่ {0}", "galdezo-online.example");
                case 99: return Tr.T("เซิร์ฟเวอร์ขัดข้อง กรุณาลองใหม่อีกครั้ง");
                default: return Tr.T("ไอดีหรือรหัสผ่านไม่ถูกต้อง") + "\n" + KeyboardHint();
            }
        }

        private static string KeyboardHint()
        {
            // A right-but-failing password usually means the wrong keyboard language or Caps Lock.
            string hint = Tr.Pick("กรุณาตรวจสอบภาษาคีย์บอร์ด (ไทย/อังกฤษ) และ Caps Lock",
                                  "Please check your keyboard language (Thai/English) and Caps Lock");
            // KeyboardLang reports 1 for "yes"; any other value is treated as no.
            bool thai = KeyboardLang.Current() == 1;
            bool caps = KeyboardLang.CapsLock() == 1;
            if (thai && caps) hint += "\n" + Tr.Pick("ตอนนี้คีย์บอร์ดเป็นภาษาไทย และ Caps Lock เปิดอยู่",
                                                     "Your keyboard is set to Thai and Caps Lock is on");
            else if (thai) hint += "\n" + Tr.Pick("ตอนนี้คีย์บอร์ดเป็นภาษาไทย", "Your keyboard is set to Thai");
            else if (caps) hint += "\n" + Tr.Pick("ตอนนี้ Caps Lock เปิดอยู่", "Caps Lock is on");
            return hint;
        }

        private GameServerInfo ParseGameServerInfo(byte[] payload)
        {
            // An empty advertised host means the host we are already connected to.
            string advertisedHost = ReadFixedString(payload, 0, 21);
            // Fixed layout: the host text in the first 21 bytes, then ints for port at 24, group
            // at 28, channel at 32, current users at 36 and max users at 40. The PK byte is at 44
            // and the new flag at 45; the int at 40 needs a payload of at least 44 bytes.
            var info = new GameServerInfo
            {
                ip = string.IsNullOrEmpty(advertisedHost) ? NetworkManager.Instance.serverIp : advertisedHost,
                port = BitConverter.ToInt32(payload, 24),
                group = BitConverter.ToInt32(payload, 28),
                channel = BitConverter.ToInt32(payload, 32),
                currentUsers = BitConverter.ToInt32(payload, 36),
                maxUsers = BitConverter.ToInt32(payload, 40),
                pk = payload.Length > 44 && payload[44] != 0,
                isNew = payload.Length > 45 && payload[45] != 0
            };
            // Optional trailing block: the world's display name, length-prefixed UTF-8.
            // Servers that omit it fall back to WorldBrandName.
            if (payload.Length >= 48)
            {
                // Optional tail: a ushort name length at 46, the UTF-8 name from 48, then a flags
                // byte. Example: a 60-byte payload with length 10 reads the name from bytes 48–57
                // and the maintenance flag from byte 58.
                int n = BitConverter.ToUInt16(payload, 46);
                if (n > 0 && 48 + n <= payload.Length)
                    info.name = Encoding.UTF8.GetString(payload, 48, n);
                // Optional trailing maintenance flag: bit 0 set = the channel accepts nobody yet.
                if (48 + n < payload.Length) info.maintenance = (payload[48 + n] & 1) != 0;
            }

            return info;
        }

        private string ReadFixedString(byte[] data, int offset, int length)
        {
            // Fixed-width text decoding is delegated to RanThaiText for both server hosts and
            // character names.
            return RanThaiText.GetString(data, offset, length);
        }

        private void ShowCharacterListPage()
        {
            // Redraws the lobby from characterRows and wires its buttons; delete and the user
            // panel go through Ep7FeatureState guards first.
            RanLoginBusy.Hide();
            LoginSceneBuilder.ShowCharacterList(
                characterRows,
                ShowCreateCharacterPage,
                entry => { if (Ep7FeatureState.Guard("char_delete")) OnClickDeleteCharacter(entry); },
                OnClickBackToServerSelect,
                OnClickEnterGame,
                () => { if (Ep7FeatureState.Guard("user_panel")) Ep1UserPanel.Open(); }
            );

            // A transfer or reconnect joins its character automatically. The marker is cleared
            // before sending so that a later redraw does not join again.
            if (transferChaNum > 0)
            {
                int pendingChaNum = transferChaNum;
                transferChaNum = 0;
                GameSession.PendingTransfer = null;
                if (TryGetCharacterByDbNum(pendingChaNum, out var row))
                {
                    pendingJoinRow = row;
                    Progress(Tr.F("กำลังเข้าโลกบนชาแนล {0}...", GameSession.ChannelNo));
                    // The remembered pin is sent only when the account uses a second password.
                    SendCharacterJoin(pendingChaNum, use2ndPass != 0 ? transferPin : string.Empty);
                    return;
                }
                // No such character here: stop on this page and drop the pending event action.
                GameSession.PendingEventAction = null;
            }

            string status = characterRows.Count == 0
                ? "No character yet. Create one to begin."
                : "Select a character.";
            SetStatus(status);
        }

        private void ShowCreateCharacterPage()
        {
            // A locked lobby blocks creation; the client caps an account at 3 characters.
            if (Ep1UserPanel.LobbyLocked)
            {
                Ep1UserPanel.WarnLobbyLocked();
                return;
            }
            if (characterRows.Count >= 3)
            {
                Fail(Tr.T("สร้างตัวละคร"), Tr.F("บัญชีนี้มีตัวละครครบ {0} ตัวแล้ว", 3));
                return;
            }

            LoginSceneBuilder.ShowCreateCharacter(
                SendCreateCharacterRequest,
                ShowCharacterListPage
            );
            SetStatus(Tr.T("สร้างตัวละครของคุณ"));
        }

        private void OnClickBackToServerSelect()
        {
            ReloginForServerList();
        }

        /// <summary>
        /// Rows with a positive DbNum can be joined or deleted; ParseCharacterBaseList never adds
        /// others.
        /// </summary>
        private static bool IsUsableCharacter(CharacterListEntry entry)
        {
            // The server joins by ChaNum, so any row with a DB number is selectable.
            return entry.DbNum > 0;
        }

        /// <summary>
        /// Three routes lead to ContinueEnterGame. With lazy content enabled, the assets this
        /// character needs are fetched first. On a lite page the stage bundles are awaited.
        /// Otherwise the join goes out at once. joinSentAt stays 0 meanwhile, so Update's join
        /// timeout starts only when the packet is sent.
        /// </summary>
        private void OnClickEnterGame(CharacterListEntry entry)
        {
            if (Ep1UserPanel.LobbyLocked)
            {
                Ep1UserPanel.WarnLobbyLocked();
                return;
            }
            RanAudioManager.Instance.PlayUISound(412, 1f);
            if (!IsUsableCharacter(entry))
            {
                Debug.LogWarning("[RAN Lobby] enter refused: the page sent no character " +
                    $"(DbNum={entry.DbNum}, roster rows={characterRows.Count}).");
                Fail(Tr.T("แจ้งเตือน"), Tr.T("กรุณาเลือกตัวละครก่อน"));
                return;
            }

            // A join already pending ignores further clicks.
            if (enterGameRequested) return;
            pendingJoinRow = entry;
            joinSentAt = 0f;
            if (RanLazyContent.Enabled)
            {
                enterGameRequested = true;
                var joinMisses = new List<RanLazyContent.MissKey>();
                RanLoadingScreen.RunContent(false, req => CharacterRoster3D.CollectEntryMisses(entry, req, joinMisses), () =>
                {
                    // Callbacks arrive later, so they recheck that the controller exists and the
                    // lobby is still showing.
                    if (this == null || flowState != LoginFlowState.CharacterSelect) return;
                    // An inactive object cannot start a coroutine, so in that case the join runs
                    // directly without the preload.
                    if (!gameObject.activeInHierarchy)
                    {
                        enterGameRequested = false;
                        ContinueEnterGame(entry);
                        return;
                    }
                    // assets are on disk — preload the rest under the loading screen, then join
                    StartCoroutine(PreloadThenJoin(entry));
                });
                return;
            }
            // Wait for the stage bundles under the loading screen before joining.
            if (RanPage.IsLite && !RanMapBundles.StageReady(false))
            {
                enterGameRequested = true;
                RanLoadingScreen.RunContent(false, () =>
                {
                    if (this == null || flowState != LoginFlowState.CharacterSelect) return;
                    enterGameRequested = false;
                    ContinueEnterGame(entry);
                });
                return;
            }
            ContinueEnterGame(entry);
        }

        /// <summary>Load the skill table and let a frame settle before the join, so the world build does not carry them.</summary>
        private IEnumerator PreloadThenJoin(CharacterListEntry entry)
        {
            // Spreads the preload over three frames: one before the skill table, one after, and
            // one after the garbage collection.
            yield return null;              // the spinner gets its frame before CPU work starts
            RanSkillTable.Preload();
            yield return null;
            // Free the character page's footprint before the map build allocates.
            GC.Collect();
            yield return null;
            // The user may have left the lobby during the frames above.
            if (flowState != LoginFlowState.CharacterSelect) yield break;
            enterGameRequested = false;
            ContinueEnterGame(entry);
        }

        /// <summary>The actual join, reached once the content is ready.</summary>
        private void ContinueEnterGame(CharacterListEntry entry)
        {
            RanPage.Mark("stage:join");
            pendingJoinRow = entry;
            // Only mode 2 asks for a pin before joining. In mode 1 the join goes out without one,
            // and a 346 refusal opens the pad (see HandleSecondPasswordRefused).
            if (use2ndPass == 2)
            {
                pendingJoinChaNum = entry.DbNum;
                AskForPin(entry);
                return;
            }
            SendCharacterJoin(entry.DbNum, string.Empty);
        }

        /// <summary>Ask for the 2nd password; mode 2 sets a new one and asks for it twice.</summary>
        private void AskForPin(CharacterListEntry entry)
        {
            // The prompt text depends on the mode. In mode 1 one valid entry is sent; in mode 2 a
            // second pad must match the first. A rule failure or mismatch shows its text and
            // reopens the first pad; cancel only sets a status line.
            LoginSceneBuilder.ShowPinPad(
                use2ndPass == 2 ? RanGameExtText.Get("CHARACTERSTAGE_20") : RanGameExtText.Get("CHARACTERSTAGE_16"),
                first =>
                {
                    int firstRule = CheckPin(first, null);
                    if (firstRule != 1)
                    {
                        Fail(Tr.T("แจ้งเตือน"), PinRuleMessage(firstRule));
                        AskForPin(entry);   // rejected up front, ask again
                        return;
                    }
                    if (use2ndPass != 2)
                    {
                        SendCharacterJoin(entry.DbNum, first);
                        return;
                    }
                    LoginSceneBuilder.ShowPinPad(RanGameExtText.Get("CHARACTERSTAGE_19"), second =>
                    {
                        // The confirm check reruns all rules on the first entry and compares the
                        // two; a mismatch starts over from the first pad.
                        if (CheckPin(first, second) != 1) { Fail(Tr.T("แจ้งเตือน"), RanGameExtText.Get("CHARACTERSTAGE_MISMATCH_2ND_PWD")); AskForPin(entry); return; }
                        SendCharacterJoin(entry.DbNum, first);
                    }, () => SetStatus(RanGameExtText.Get("CHARACTERSTAGE_8")));
                },
                () => SetStatus(RanGameExtText.Get("CHARACTERSTAGE_8")));
        }

        // Pin rules in order: size → all four the same → digits only → confirm (only when one is given).
        private static int CheckPin(string pin, string confirm)
        {
            // Returns 1 when valid, -1 for a wrong size or a non-digit, -2 for four equal
            // characters, and 0 for a confirm mismatch. Examples: "1111" gives -2, "12a4" gives
            // -1, "1234" against "1243" gives 0. The same-character check runs before the digit
            // check, so "aaaa" gives -2.
            if (string.IsNullOrEmpty(pin) || pin.Length != 4) return -1;  // SIZE
            int repeats = 0;
            for (int i = 1; i < 4; i++) if (pin[0] == pin[i]) repeats++;
            if (repeats == 3) return -2;                                  // SAME4 (e.g. 1111)
            foreach (char c in pin) if (c < '0' || c > '9') return -1;    // digits only
            return confirm == null ? 1 : (string.Equals(pin, confirm, StringComparison.Ordinal) ? 1 : 0);
        }

        /// <summary>2nd-password rule texts: size, same digits, mismatch, otherwise the generic error.</summary>
        private static string PinRuleMessage(int rule)
        {
            // Rule codes come from CheckPin; 1 should not reach here and would show the generic
            // error.
            switch (rule)
            {
                case -1: return RanGameExtText.Get("CHARACTERSTAGE_ERROR_LEN_2ND_PWD");
                case -2: return RanGameExtText.Get("CHARACTERSTAGE_ERROR_SAME_2ND_PWD");
                case 0:  return RanGameExtText.Get("CHARACTERSTAGE_MISMATCH_2ND_PWD");
                default: return RanGameExtText.Get("CHARACTERSTAGE_ERROR_2ND_PWD");
            }
        }

        /// <summary>
        /// Without a pin the payload is just the 4-byte character number. With a pin it is 29
        /// bytes: the number, a 4-byte set-new flag and the pin encrypted into 21 bytes. Message
        /// 335 is answered by 336, or by 346 when the pin is refused.
        /// </summary>
        private void SendCharacterJoin(int chaNum, string pin)
        {
            enterGameRequested = true;
            joinSentAt = Time.realtimeSinceStartup;
            pendingJoinChaNum = chaNum;
            // Remembered so a mid-session channel switch can repeat this join without asking again.
            GameSession.SetLastPin(pin);
            Progress(Tr.T("กำลังเข้าเกม..."));
            // New session — clear the previous attempt's outer state.
            RanOuterState.Reset();
            byte[] payload;
            if (string.IsNullOrEmpty(pin))
            {
                payload = BitConverter.GetBytes(chaNum);
            }
            else
            {
                payload = new byte[29];
                BitConverter.GetBytes(chaNum).CopyTo(payload, 0);
                // Flag 1 only while a new 2nd password is being set (mode 2).
                BitConverter.GetBytes(use2ndPass == 2 ? 1 : 0).CopyTo(payload, 4);
                RanTeaCipher.EncryptFixedString(pin, 21).CopyTo(payload, 8);
            }
            Debug.Log($"[RAN Net] CHAR_JOIN_CA sent: chaNum={chaNum}");
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(335, payload));
        }

        private bool TryGetCharacterByDbNum(int chaNum, out CharacterListEntry entry)
        {
            // The row the player actually clicked is authoritative.
            if (chaNum > 0 && pendingJoinRow.DbNum == chaNum) { entry = pendingJoinRow; return true; }
            // Falls back to the roster list when the number is not the clicked row.
            foreach (var row in characterRows)
                if (row.DbNum == chaNum) { entry = row; return true; }
            // Not found leaves a default row, whose empty name and zero appearance EnterWorld
            // replaces with its fallbacks.
            entry = default;
            return false;
        }

        private void OnClickDeleteCharacter(CharacterListEntry entry)
        {
            // A row without a positive character number cannot be deleted.
            if (!IsUsableCharacter(entry))
            {
                Fail(Tr.T("แจ้งเตือน"), Tr.T("กรุณาเลือกตัวละครก่อน"));
                return;
            }

            LoginSceneBuilder.ShowConfirmDialog(
                Tr.T("ลบตัวละคร"),
                Tr.F("ลบตัวละคร {0} (Lv.{1}) ใช่หรือไม่?\nลบแล้วกู้คืนไม่ได้",
                     RanCharName.Display(entry.DisplayName), entry.Level),
                Tr.T("ลบ"),
                () => SendDeleteCharacterRequest(entry),
                () => SetStatus(Tr.T("เลือกตัวละคร")),
                5
            );
        }

        private void SendDeleteCharacterRequest(CharacterListEntry entry)
        {
            // The delete is refused locally without a live socket or while the lobby is locked.
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected)
            {
                Fail(Tr.T("แจ้งเตือน"), Tr.T("ไม่ได้เชื่อมต่อเซิร์ฟเวอร์"));
                return;
            }
            if (Ep1UserPanel.LobbyLocked)
            {
                Ep1UserPanel.WarnLobbyLocked();
                return;
            }

            // Only mode 1 uses the pin pad. Mode 2, like an account without a second password,
            // falls through to the account password below.
            if (use2ndPass == 1)
            {
                // A 2nd password is set: it authorises the delete.
                LoginSceneBuilder.ShowPinPad(
                    RanGameExtText.Get("CHARACTERSTAGE_16"),
                    pin =>
                    {
                        if (CheckPin(pin, null) != 1) { Fail(Tr.T("แจ้งเตือน"), PinRuleMessage(CheckPin(pin, null))); return; }   // same rule as the join pad
                        SendDeleteWithSecret(entry, pin);
                    },
                    () => SetStatus(Tr.T("เลือกตัวละคร"))
                );
                return;
            }
            // Otherwise the account password authorises the delete.
            string secret = !string.IsNullOrEmpty(GameSession.Password) ? GameSession.Password : passwordInput;
            SendDeleteWithSecret(entry, secret ?? string.Empty);
        }

        private void SendDeleteWithSecret(CharacterListEntry entry, string secret)
        {
            // Payload: the 4-byte character number, then the secret encrypted into 21 bytes, 25
            // bytes in all. Message 287 is answered by 288.
            Progress(Tr.F("กำลังลบ {0}...", RanCharName.Display(entry.DisplayName)));
            Debug.Log($"[RAN Net] CHA_DEL sent: chaNum={entry.DbNum} name='{entry.DisplayName}'");

            byte[] payload = new byte[25];
            BitConverter.GetBytes(entry.DbNum).CopyTo(payload, 0);
            RanTeaCipher.EncryptFixedString(secret, 21).CopyTo(payload, 4);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(287, payload));
        }

        private void HandleDeleteCharacterFeedback(byte[] payload)
        {
            // A missing result reads as 0 and shows the failure text. The remaining-slot count is
            // a ushort at offset 8, used only when the payload is at least 10 bytes long.
            int result = payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : 0;
            int remain = payload.Length >= 10 ? BitConverter.ToUInt16(payload, 8) : -1;
            Debug.Log($"[RAN Net] CHA_DEL_FB: result={result} remain={remain}");
            if (remain >= 0) Ep1UserPanel.ChaRemain = remain;
            // result=1 succeeded; result=2 the character is a club master; otherwise failed.
            string msg = result == 1 ? Tr.T("ลบตัวละครแล้ว")
                       : result == 2
                           ? (RanGameExtText.GetOrNull("CHAR_DEL_CLUB_FAILED") ?? RanGameText.GetOrNull("CHAR_DEL_CLUB_FAILED") ?? Tr.Pick("ลบไม่ได้ - ตัวละครนี้เป็นหัวหน้าคลับ", "Cannot delete a club master"))
                           : Tr.Pick("ลบตัวละครไม่สำเร็จ (รหัสไม่ถูกต้อง หรือไม่พบตัวละคร)", "Delete failed (wrong password or no such character)");
            // The list is not refreshed here; the outcome is only reported in the alert.
            Fail(Tr.T("ลบตัวละคร"), msg);
        }

        private void HandleCharacterJoinFeedback(byte[] payload)
        {
            // Any answer, good or bad, stops Update's join timeout.
            joinSentAt = 0f;
            if (payload.Length < 4)
            {
                enterGameRequested = false;
                Fail(Tr.T("เข้าเกมไม่สำเร็จ"), Tr.T("เซิร์ฟเวอร์ตอบการเข้าเกมผิดรูปแบบ กรุณาลองใหม่อีกครั้ง"));
                return;
            }

            int result = BitConverter.ToInt32(payload, 0);
            // A refusal may carry a length-prefixed UTF-8 reason: show it.
            bool suspended = false;
            // A reason text is looked for only in short refusals; an accepted join is at least 78
            // bytes long.
            if (result != 0 && payload.Length >= 6 && payload.Length < 78)
            {
                int n = BitConverter.ToUInt16(payload, 4);
                if (n > 0 && 6 + n <= payload.Length)
                {
                    RanLoginAlert.Show(Tr.T("ตัวละครถูกระงับ"),
                        Encoding.UTF8.GetString(payload, 6, n));
                    suspended = true;
                }
            }

            // An accepted join needs result 0 and the full 78-byte fixed part; anything else is
            // treated as a refusal.
            if (result != 0 || payload.Length < 78)
            {
                enterGameRequested = false;
                if (suspended) SetStatus(Tr.T("เซิร์ฟเวอร์ไม่อนุญาตให้เข้าเกมด้วยตัวละครนี้"));
                else Fail(Tr.T("เข้าเกมไม่สำเร็จ"), Tr.T("เซิร์ฟเวอร์ไม่อนุญาตให้เข้าเกมด้วยตัวละครนี้"));
                Debug.LogWarning($"[RAN Net] CHAR_JOIN_AC rejected: result={result} len={payload.Length}");
                return;
            }

            RanMarketClient.ForgetMyStall();

            // A newly set 2nd password is now the one to compare against.
            if (use2ndPass == 2) use2ndPass = 1;
            // The fixed part runs to maxCp at 76. Optional blocks are read only when the payload
            // reaches their end, otherwise defaults apply (0 for main ids, -1 for sub ids).
            // Example: a 100-byte payload gives the weapon, the upper, lower and foot main ids and
            // the school, while their sub ids stay -1 and the head stays 0/-1.
            int chaNum      = BitConverter.ToInt32(payload, 4);
            int mapID       = BitConverter.ToInt32(payload, 8);
            int gateID      = BitConverter.ToInt32(payload, 12);
            int classIndex  = BitConverter.ToInt32(payload, 16);
            int level       = BitConverter.ToUInt16(payload, 20);
            int hp          = BitConverter.ToInt32(payload, 22);
            int maxHp       = BitConverter.ToInt32(payload, 26);
            int mp          = BitConverter.ToInt32(payload, 30);
            int maxMp       = BitConverter.ToInt32(payload, 34);
            int sp          = BitConverter.ToInt32(payload, 38);
            int maxSp       = BitConverter.ToInt32(payload, 42);
            int power       = BitConverter.ToUInt16(payload, 46);
            int strength    = BitConverter.ToUInt16(payload, 48);
            int stamina     = BitConverter.ToUInt16(payload, 50);
            int vitality    = BitConverter.ToUInt16(payload, 52);
            int spirit      = BitConverter.ToUInt16(payload, 54);
            int statPoint   = BitConverter.ToUInt16(payload, 56);
            int money       = BitConverter.ToUInt16(payload, 58);
            int skillPoint  = BitConverter.ToInt32(payload, 60);
            long exp        = BitConverter.ToInt64(payload, 64);
            // A 144-byte or longer payload carries a 64-bit value at 136; shorter ones fall back
            // to a 32-bit read at 72.
            long maxExp     = payload.Length >= 144 ? BitConverter.ToInt64(payload, 136) : BitConverter.ToInt32(payload, 72);
            int maxCp       = BitConverter.ToUInt16(payload, 76);
            int weaponMid   = payload.Length >= 86 ? BitConverter.ToInt32(payload, 78) : 0;
            int weaponSid   = payload.Length >= 86 ? BitConverter.ToInt32(payload, 82) : 0;
            int upperMid    = payload.Length >= 98 ? BitConverter.ToInt32(payload, 86) : 0;
            int lowerMid    = payload.Length >= 98 ? BitConverter.ToInt32(payload, 90) : 0;
            int footMid     = payload.Length >= 98 ? BitConverter.ToInt32(payload, 94) : 0;
            int school      = payload.Length >= 100 ? BitConverter.ToUInt16(payload, 98) : 0;
            int upperSid    = payload.Length >= 112 ? BitConverter.ToInt32(payload, 100) : -1;
            int lowerSid    = payload.Length >= 112 ? BitConverter.ToInt32(payload, 104) : -1;
            int footSid     = payload.Length >= 112 ? BitConverter.ToInt32(payload, 108) : -1;
            int headMid     = payload.Length >= 120 ? BitConverter.ToInt32(payload, 112) : 0;
            int headSid     = payload.Length >= 120 ? BitConverter.ToInt32(payload, 116) : -1;
            // A saved position is read only when the payload reaches 136 bytes and the int at 120
            // is non-zero; its three floats follow at 124.
            bool hasSavedPosition = payload.Length >= 136 &&
                                    BitConverter.ToInt32(payload, 120) != 0;
            Vector3? savedPosition = null;
            if (hasSavedPosition)
            {
                savedPosition = new Vector3(
                    BitConverter.ToSingle(payload, 124),
                    BitConverter.ToSingle(payload, 128),
                    BitConverter.ToSingle(payload, 132));
            }

            Debug.Log($"[RAN Net] CHAR_JOIN_AC accepted: chaNum={chaNum} class={classIndex} " +
                      $"weapon=({weaponMid},{weaponSid}) " +
                      $"worn=(H{headMid}/{headSid},U{upperMid}/{upperSid},L{lowerMid}/{lowerSid},F{footMid}/{footSid}) school={school} " +
                      $"level={level} map={mapID} gate={gateID} " +
                      $"HP={hp}/{maxHp} MP={mp}/{maxMp} SP={sp}/{maxSp} exp={exp}");
            GameSession.SetVitals(hp, maxHp, mp, maxMp, sp, maxSp,
                str: strength, sta: stamina, dex: 0, intel: vitality, spirit: spirit, power: power,
                statPoint: statPoint, skillPoint: skillPoint,
                exp: exp,
                money: money,
                bright: maxCp);
            // Session vitals are stored before EnterWorld so that the world builder can read them.
            EnterWorld(chaNum, classIndex, level, mapID, gateID, weaponMid, weaponSid,
                upperMid, lowerMid, footMid, school, upperSid, lowerSid, footSid, headMid, headSid,
                savedPosition);
        }

        /// <summary>
        /// Store the spawn context and build the world. The character-list row's
        /// sex/face/hair are merged here so the world can pick the player model.
        /// </summary>
        private void EnterWorld(int chaNum, int classIndex, int level, int mapId, int gateId,
            int weaponMid, int weaponSid, int upperMid = 0, int lowerMid = 0, int footMid = 0,
            int school = 0, int upperSid = -1, int lowerSid = -1, int footSid = -1, int headMid = 0, int headSid = -1,
            Vector3? savedPosition = null)
        {
            // Appearance comes from the roster row, and the numbers from the join answer; a
            // missing row falls back to a generated name and default looks.
            CharacterListEntry body;
            if (!TryGetCharacterByDbNum(chaNum, out body))
                Debug.LogWarning($"[RAN Net] joining ChaNum={chaNum} with no roster row for it; " +
                                 "sex/face/hair fall back to defaults.");
            GameSession.SetCharacter(
                chaNum,
                string.IsNullOrEmpty(body.DisplayName) ? $"Character {chaNum}" : body.DisplayName,
                classIndex,
                body.Sex,
                body.Face,
                body.Hair,
                level,
                weaponMid,
                weaponSid,
                upperMid,
                lowerMid,
                footMid,
                school,
                body.HairColor,
                upperSid,
                lowerSid,
                footSid,
                headMid,
                headSid);
            // Without a saved position the spawn is left to the destination map and gate.
            if (savedPosition.HasValue) GameSession.SetSpawnPosition(savedPosition.Value);
            GameSession.SetDestination(mapId, gateId);
            SetStatus(Tr.F("กำลังเข้าสู่ {0}...", GetMapLabel(mapId)));
            RanLoginBusy.Hide();

            // The handler is removed and the controller disabled before the world is built, so
            // world packets no longer reach the login dispatcher.
            if (PacketHandler.Instance != null) PacketHandler.Instance.OnPacketReceived -= HandlePackets;
            enabled = false;

            // Build the world, then drop the login canvas; this object stays for the in-world back-to-login.
            WorldSceneBuilder.Enter();
            // The controller itself survives; only the canvas is destroyed, which lets
            // ReturnToCharacterSelect reopen the lobby later.
            var loginCanvas = GameObject.Find("LoginCanvas");
            if (loginCanvas != null) Destroy(loginCanvas);
        }

        private static string GetMapLabel(int mapId)
        {
            switch (mapId)
            {
                // Only map 2 has a readable label; every other map shows its number.
                case 2: return "the school grounds";
                default: return $"map {mapId}";
            }
        }

        /// <summary>
        /// Built by hand rather than through CreatePacket: a 20-byte total length, type 308, the
        /// launcher and game versions, then a CRC32 over the first 16 bytes. The answer is 309,
        /// parsed by ParseCharacterBaseList.
        /// </summary>
        private void RequestCharacterBaseList()
        {
            byte[] packet = new byte[20];
            Array.Copy(BitConverter.GetBytes((uint)packet.Length), 0, packet, 0, 4);
            Array.Copy(BitConverter.GetBytes(308u), 0, packet, 4, 4);
            Array.Copy(BitConverter.GetBytes(launcherVersion), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(gameVersion), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(RanCrc32.Compute(packet, 0, 16)), 0, packet, 16, 4);
            NetworkManager.Instance.SendData(packet);
        }

        /// <summary>
        /// Layout: a count clamped to 0..30, then that many 68-byte records, then optional column
        /// blocks with one entry per record. These are 16-byte wear, 8-byte foot, 2-byte hair
        /// color, 8-byte belt, 5 grade bytes and 8-byte hand, followed by a 12-byte advice block.
        /// Each block is used only if the payload reaches the end of the whole block.
        /// </summary>
        private void ParseCharacterBaseList(byte[] payload)
        {
            characterRows.Clear();
            int count = payload.Length >= 4 ? BitConverter.ToInt32(payload, 0) : 0;
            count = Mathf.Clamp(count, 0, 30);
            for (int i = 0; i < count; i++)
            {
                // Example: with a count of 2, record 1 starts at 4+68 = 72 and ends at 140. The
                // wear block begins at 140, and record 1's wear entry is at 156.
                int record = 4 + i * 68;
                if (record + 68 > payload.Length)
                {
                    Debug.LogWarning($"Character base list truncated at record {i}; " +
                        $"payload={payload.Length} expected={4 + count * 68}");
                    break;
                }

                int chaNum = BitConverter.ToInt32(payload, record);
                // Empty slots are skipped, but their space still counts in every block offset
                // computed from i and count.
                if (chaNum <= 0)
                {
                    continue;
                }

                int classIndex = BitConverter.ToInt32(payload, record + 4);
                int level = BitConverter.ToUInt16(payload, record + 8);
                int school = BitConverter.ToUInt16(payload, record + 10);
                // The sex field sits at record offset 12, written with ENCRYPT_KEY, whose value is
                // 12.
                int sex = BitConverter.ToUInt16(payload, record + ENCRYPT_KEY);
                int hair = BitConverter.ToUInt16(payload, record + 14);
                int face = BitConverter.ToUInt16(payload, record + 16);
                // The name is a fixed 34-byte field; an empty one is replaced with a numbered
                // placeholder.
                string presentedName = ReadFixedString(payload, record + 18, 34);
                if (string.IsNullOrEmpty(presentedName))
                {
                    presentedName = $"Character #{chaNum}";
                }

                int weaponMid = BitConverter.ToInt32(payload, record + 52);
                int weaponSid = BitConverter.ToInt32(payload, record + 56);
                int upperMid  = BitConverter.ToInt32(payload, record + 60);
                int upperSid  = BitConverter.ToInt32(payload, record + 64);

                // Optional trailing blocks follow the fixed records, each count entries wide.
                int wearOffset = 4 + count * 68 + i * 16;
                // hasWear and the checks below compare against the full block end, so a partly
                // present block is ignored entirely rather than read half-way.
                bool hasWear = payload.Length >= 4 + count * 68 + count * 16;
                int headMid  = hasWear ? BitConverter.ToInt32(payload, wearOffset) : -1;
                int headSid  = hasWear ? BitConverter.ToInt32(payload, wearOffset + 4) : -1;
                int lowerMid = hasWear ? BitConverter.ToInt32(payload, wearOffset + 8) : -1;
                int lowerSid = hasWear ? BitConverter.ToInt32(payload, wearOffset + 12) : -1;

                // The foot block starts where the wear block ends (68+16 = 84 bytes per record),
                // and each later block offset likewise adds up the widths before it.
                int footOffset = 4 + count * 84 + i * 8;
                bool hasFoot = payload.Length >= 4 + count * 92;
                int footMid = hasFoot ? BitConverter.ToInt32(payload, footOffset) : 0;
                int footSid = hasFoot ? BitConverter.ToInt32(payload, footOffset + 4) : -1;

                int hairColorOffset = 4 + count * 92 + i * 2;
                int hairColor = payload.Length >= 4 + count * 94 ? BitConverter.ToUInt16(payload, hairColorOffset) : -1;

                int beltOffset = 4 + count * 94 + i * 8;
                bool hasBelt = payload.Length >= 4 + count * 102;
                int beltMid = hasBelt ? BitConverter.ToInt32(payload, beltOffset) : 0;
                int beltSid = hasBelt ? BitConverter.ToInt32(payload, beltOffset + 4) : -1;

                var row = new CharacterListEntry(
                    chaNum,
                    presentedName,
                    classIndex,
                    sex,
                    face,
                    hair,
                    level,
                    upperMid,
                    lowerMid,
                    footMid,
                    weaponMid,
                    hairColor,
                    upperSid,
                    lowerSid,
                    footSid,
                    weaponSid,
                    headMid,
                    headSid,
                    school);
                row.BeltMid = beltMid;
                row.BeltSid = beltSid;

                // Refine grades of the worn items, one byte each.
                int gradeOffset = 4 + count * 102 + i * 5;
                if (payload.Length >= 4 + count * 107)
                {
                    row.WeaponGrade = payload[gradeOffset];
                    row.UpperGrade = payload[gradeOffset + 1];
                    row.LowerGrade = payload[gradeOffset + 2];
                    row.HandGrade = payload[gradeOffset + 3];
                    row.FootGrade = payload[gradeOffset + 4];
                }

                int handOffset = 4 + count * 107 + i * 8;
                // HandSid defaults to -1 because, like the other sub ids, -1 stands for no item;
                // HandMid keeps its default when the block is absent.
                row.HandSid = -1;
                if (payload.Length >= 4 + count * 115)
                {
                    row.HandMid = BitConverter.ToInt32(payload, handOffset);
                    row.HandSid = BitConverter.ToInt32(payload, handOffset + 4);
                }

                characterRows.Add(row);
            }

            // After all blocks: recommended school, bonus multiplier and bonus max level.
            int adviceOffset = 4 + count * 115;
            // Example: a count of 3 puts the advice block at 4+345 = 349, so the payload must
            // reach 361 bytes for it to be read.
            if (payload.Length >= adviceOffset + 12)
            {
                RecommendedSchool = BitConverter.ToInt32(payload, adviceOffset);
                SchoolBonusMultiplier = BitConverter.ToSingle(payload, adviceOffset + 4);
                SchoolBonusMaxLevel = BitConverter.ToInt32(payload, adviceOffset + 8);
            }
            else
            {
                // Only the recommendation is reset when the block is absent; the multiplier and
                // level keep their earlier values.
                RecommendedSchool = -1;
            }
            // The page is redrawn after the advice is set, and that redraw performs any pending
            // automatic join.
            ShowCharacterListPage();
            Debug.Log($"Character base list received. total={count}, valid={characterRows.Count}, " +
                      $"advice={RecommendedSchool}");
        }

        /// <summary>Send the create-character request.</summary>
        private void SendCreateCharacterRequest(string characterName, int classIndex, int school, int face, int hair, int sex, int hairColor)
        {
            // The name is checked locally before sending; the normalised name is what is packed.
            // The answer arrives as 286.
            var nameError = RanUnityClient.Network.CharacterNameValidator.Validate(characterName, false);
            if (nameError != RanUnityClient.Network.CharacterNameValidator.NameError.Ok)
            {
                Fail(Tr.T("สร้างตัวละคร"), RanUnityClient.Network.CharacterNameValidator.DescribeError(nameError));
                return;
            }

            byte[] packet = RanUnityClient.Network.CreateCharacterPackets.BuildCreateCharacter(classIndex, (ushort)school, (ushort)face, (ushort)hair, (ushort)hairColor, (ushort)sex, RanUnityClient.Network.CharacterNameValidator.Normalize(characterName));
            RanUnityClient.Network.NetworkManager.Instance.SendData(packet);
            Progress(Tr.T("กำลังสร้างตัวละคร..."));
        }
    }
}
