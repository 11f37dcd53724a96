/*
 * Lets the player inspect another character. Three request methods (by gaea id, character id or
 * name) share one client-side cooldown and refuse the player's own identity. Handle takes the
 * single feedback message: a wear-info status carries a character record, which Read turns into an
 * Info and Open shows in one shared window instance, and any other status prints a message. The
 * window draws a grid of worn-item slots and a 3D preview on the left, and identity rows plus stat
 * rows compared against the local player on the right. The private-stat preference lives in
 * PlayerPrefs and is sent when changed, and again on feature-on when it is set. ShowSample fills
 * the same window with fixed demo data and turns off the footer actions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    // The expandable player card: request by gaea id, character id or name,
    // a single feedback message, and the private-stat setting.
    public sealed class Ep7CharInfoViewWindow : Ep7Window
    {
        /// <summary>
        /// Feature key read by Enabled and Guard, and matched case-insensitively against the key
        /// passed to OnFeature.
        /// </summary>
        public const string Key="char_info_view";
        /// <summary>
        /// The three request ids are sent by the Request methods, MsgFb is the only id Handle
        /// accepts, and MsgPrivateStats carries the 0/1 preference.
        /// </summary>
        public const ushort MsgReqGaea=4977;
        public const ushort MsgReqCharId=4978;
        public const ushort MsgReqCharName=4979;
        public const ushort MsgFb=4980;
        public const ushort MsgPrivateStats=4983;

        /// <summary>
        /// Status codes read as the first int of a MsgFb payload. Only FbWearInfo is followed by a
        /// character record, and FbFail or any unknown code gets the generic failure line.
        /// </summary>
        public const int FbFail=0;
        public const int FbInvalidTarget=1;
        public const int FbTimeDelay=2;
        public const int FbWearInfo=3;
        /// <summary>
        /// Minimum seconds between lookups, checked by TimerReady against lastAsk.
        /// </summary>
        public const float Delay=5f;
        const string PrivatePref="Ep7_CharInfoPrivateStats";
        /// <summary>
        /// instance is the one window that Open and ShowSample both reuse through Get. lastAsk
        /// starts at -999 so the first request always passes the cooldown.
        /// </summary>
        static Ep7CharInfoViewWindow instance; static float lastAsk=-999f;
        public static bool Enabled { get { return Ep7FeatureState.IsOn(Key); } }

        Info info;
        bool sample;
        RawImage previewImage;
        RanInventoryPreview3D preview;

        public static void RequestGaea(int gaeaId)
        {
            // A non-positive id returns silently. The self check runs before TimerReady, so being
            // refused for your own id does not use up the cooldown.
            if (!Ep7FeatureState.Guard(Key) || gaeaId<=0) return;
            if (gaeaId==GameSession.ChaNum) { SelfRefused(); return; }
            if (!TimerReady()) return;
            // The id goes out as an unsigned 32-bit value. The positive check above keeps the cast
            // from wrapping.
            Ep1Wire.SendEnvelope(MsgReqGaea, Ep1Wire.W().U32((uint)gaeaId));
        }

        public static void RequestCharId(int charId)
        {
            if (!Ep7FeatureState.Guard(Key) || charId<=0) return;
            if (charId==GameSession.ChaNum) { SelfRefused(); return; }
            if (!TimerReady()) return;
            Ep1Wire.SendEnvelope(MsgReqCharId, Ep1Wire.W().U32((uint)charId));
        }

        public static void RequestName(string name)
        {
            if (!Ep7FeatureState.Guard(Key) || string.IsNullOrEmpty(name)) return;
            // Ordinal comparison, so a name that differs from the player's only in letter case is
            // still sent as a request.
            if (string.Equals(name, GameSession.Name, StringComparison.Ordinal)) { SelfRefused(); return; }
            if (!TimerReady()) return;
            Ep1Wire.SendEnvelope(MsgReqCharName, Ep1Wire.W().Str32(name));
        }
        /// <summary>
        /// Unscaled time, so a changed Time.timeScale does not stretch the wait. A refused call
        /// leaves lastAsk untouched. For example, an ask at 10.0 is followed by a refusal at 13.0
        /// and a pass at 15.0, which restamps lastAsk to 15.0.
        /// </summary>
        static bool TimerReady()
        {
            float now=Time.unscaledTime;
            if (now-lastAsk<Delay) { Ep7Net.Say(Ep7Net.Text("EMREQ_SHOW_CHARACTER_TIMEDELAY",
                Tr.T("ต้องรอสักครู่ก่อนดูข้อมูลตัวละคร")),false); return false; }
            lastAsk=now; return true;
        }
        static void SelfRefused()
        { Ep7Net.Say(Ep7Net.Text("PARTY_INFO_SELF",Tr.T("ดูข้อมูลของตัวเองไม่ได้")),false); }

        /// <summary>
        /// Any exception from PlayerPrefs counts as the setting being off.
        /// </summary>
        public static bool PrivateStats
        { get { try { return PlayerPrefs.GetInt(PrivatePref,0)!=0; } catch (Exception) { return false; } } }
        public static void SetPrivateStats(bool on)
        {
            // Storage errors are swallowed. SendPrivateStats rereads the preference, so it sends
            // whatever PlayerPrefs now holds rather than the argument.
            try { PlayerPrefs.SetInt(PrivatePref,on?1:0); PlayerPrefs.Save(); } catch (Exception) { }
            SendPrivateStats();
        }
        public static void SendPrivateStats()
        {
            // Nothing is sent while the feature is off or no character is loaded. OnFeature covers
            // the feature-on case later.
            if (!Enabled || !GameSession.HasCharacter) return;
            Ep1Wire.SendEnvelope(MsgPrivateStats, Ep1Wire.W().I32(PrivateStats?1:0));
        }

        /// <summary>
        /// Runs at subsystem registration. Removing OnFeature before adding it keeps this method
        /// from stacking duplicate subscriptions if it runs more than once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reg() { Ep1Envelope.AddHandler(Handle);
            Ep7FeatureState.Changed-=OnFeature; Ep7FeatureState.Changed+=OnFeature; }
        // Turning the feature off closes a live view; turning it on resends
        // the private-stat setting.
        static void OnFeature(string key,bool on)
        {
            if (!string.Equals(key,Key,StringComparison.OrdinalIgnoreCase)) return;
            // Only a true setting is resent when the feature turns on. Off is not resent.
            if (!on) { if (instance!=null && instance.IsOpen) instance.Hide(); return; }
            if (PrivateStats) SendPrivateStats();
        }

        /// <summary>
        /// Returns false for every other id so other envelope handlers can take it. Every MsgFb is
        /// consumed, whatever its status.
        /// </summary>
        static bool Handle(ushort id,ref Ep1Wire.Reader r)
        {
            if (id!=MsgFb) return false;
            int status=r.I32();
            switch (status)
            {
                case FbWearInfo:
                {
                    Info data=Read(ref r);
                    // Read returns null on a truncated record. In that case nothing opens and no
                    // message is printed.
                    if (data!=null) Open(data);
                    break;
                }
                case FbInvalidTarget:
                    Ep7Net.Say(Ep7Net.Text("EMREQ_SHOW_CHARACTER_INVALID_TARGET",
                        Tr.T("เป้าหมายไม่ถูกต้อง")),false); break;
                case FbTimeDelay:
                    Ep7Net.Say(Ep7Net.Text("EMREQ_SHOW_CHARACTER_TIMEDELAY",
                        Tr.T("ต้องรอสักครู่ก่อนดูข้อมูลตัวละคร")),false); break;
                default: Ep7Net.Say(Tr.T("ดูข้อมูลตัวละครไม่สำเร็จ"),false); break;
            }
            return true;
        }

        // Wire order: ID ints, name, classFlag, school, hair, hairColor, face,
        // level, reborn, club, damage bounds, HP/MP/SP, worn-slot rows, combat
        // stats, flags, badge, then the scale.
        public static Info Read(ref Ep1Wire.Reader r)
        {
            Info d=new Info
            { CharId=(int)r.U32(), GaeaId=(int)r.U32(), Name=r.Str32(),
              ClassFlag=r.I32(), School=r.U16(), Hair=r.U16(), HairColor=r.U16(),
              Face=r.U16(), Level=r.U16(), Reborn=r.U16(), Club=r.Str32(),
              DamageLow=r.U16(), DamageHigh=r.U16(), Hp=r.U16(), Mp=r.U16(), Sp=r.U16() };
            // The slot count is a single byte, so there are at most 255 entries.
            int n=r.U8();
            for (int i=0;i<n && !r.Short;i++)
            {
                int slot=r.U8();
                // A malformed item rejects the whole record, not just that slot.
                if (!ReadItem(ref r,slot,out GameSession.OwnedItem item)) return null;
                // Entries with zero count and both ids zero are not stored. A repeated slot number
                // replaces the earlier entry.
                if (item.Count>0 || item.MainId!=0 || item.SubId!=0) d.Worn[slot]=item;
            }
            d.Pow=r.U16(); d.Str=r.U16(); d.Spi=r.U16(); d.Dex=r.U16();
            d.Int=r.U16(); d.Sta=r.U16(); d.Pa=r.U16(); d.Sa=r.U16(); d.Ma=r.U16();
            d.ResFire=r.I16(); d.ResIce=r.I16(); d.ResElectric=r.I16();
            d.ResPoison=r.I16(); d.ResSpirit=r.I16();
            d.Defense=r.I32(); d.Hit=r.I32(); d.Avoid=r.I32();
            d.UseArmSub=r.Bool(); d.Private=r.Bool();
            d.Badge=r.Str32();
            d.ScaleRange=r.F32();
            return r.Short?null:d;
        }
        /// <summary>
        /// Fixed item layout: three ints, a 64-bit ammo value, three bytes, five reserved bytes, a
        /// 64-bit random value, a byte count of (byte, short) option pairs, then a byte-length
        /// extension block. Returns false only when the reader ran short or the extension is longer
        /// than the bytes that remain.
        /// </summary>
        static bool ReadItem(ref Ep1Wire.Reader r,int slot,out GameSession.OwnedItem item)
        {
            item=default;
            int main=r.I32(),sub=r.I32(),grade=r.I32();
            long ammo=r.I64();
            byte hole=r.U8(),reserved1=r.U8(),reserved2=r.U8();
            byte[] reserved=new byte[5];
            for (int i=0;i<5;i++) reserved[i]=r.U8();
            long rand=r.I64();
            int count=r.U8();
            // Zero options gives a null array, not an empty one.
            GameSession.ItemOption[] options=count==0?null:new GameSession.ItemOption[count];
            for (int i=0;i<count;i++) options[i]=new GameSession.ItemOption(r.U8(),r.I16());
            int extLen=r.U8();
            // Checked before allocating, so the extension loop below cannot read past the buffer.
            if (r.Short || !r.Has(extLen)) return false;
            item=new GameSession.OwnedItem(slot,main,sub,grade,ammo,hole,
                reserved1,reserved2,reserved,rand,options);
            if (extLen>0)
            {
                byte[] ext=new byte[extLen];
                for (int i=0;i<extLen;i++) ext[i]=r.U8();
                bool real=false,randomGrade=false;
                int randomDamage=0,randomDefense=0,growMax=0,growMin=0;
                long salvage=0L;
                ushort enchantFb=0,enchantTime=0;
                // Extension fields sit at fixed offsets, and shorter blocks keep the defaults. Bit
                // 0 of byte 8 sets real, and bit 1 (with at least 17 bytes) gives two ints at
                // offsets 9 and 13. Salvage is at 17 (needs 26 bytes), the grow pair at 26 and 30
                // (needs 34), and the enchant pair at 34 and 36 (needs 38). For example, a 17-byte
                // block with byte 8 equal to 3 yields real, random grade and both random values,
                // with everything else zero.
                if (extLen>=9)
                {
                    real=(ext[8]&1)!=0;
                    if ((ext[8]&2)!=0 && extLen>=17)
                    {
                        randomGrade=true;
                        randomDamage=BitConverter.ToInt32(ext,9);
                        randomDefense=BitConverter.ToInt32(ext,13);
                    }
                    if (extLen>=26) salvage=BitConverter.ToInt64(ext,17);
                    if (extLen>=34)
                    {
                        growMax=BitConverter.ToInt32(ext,26);
                        growMin=BitConverter.ToInt32(ext,30);
                    }
                    if (extLen>=38)
                    {
                        enchantFb=BitConverter.ToUInt16(ext,34);
                        enchantTime=BitConverter.ToUInt16(ext,36);
                    }
                }
                // WithExt is applied only when an extension block exists. Plain items keep their
                // constructor values.
                item=item.WithExt(real,randomGrade,randomDamage,randomDefense,
                    salvage,growMax,growMin,enchantFb,enchantTime);
            }
            return true;
        }

        public static void Open(Info data,Transform canvas=null)
        {
            // Does nothing for null data or while the feature is off. Clearing sample re-enables
            // the footer actions.
            if (data==null || !Enabled) return;
            Ep7CharInfoViewWindow w=Get<Ep7CharInfoViewWindow>(ref instance,canvas);
            if (w==null) return;
            w.sample=false; w.Fill(data);
        }

        protected override float Width { get { return 980f; } }
        protected override float Height { get { return 520f; } }
        protected override bool FillScreen { get { return false; } }
        protected override float HeaderH { get { return 36f; } }
        protected override float FooterH { get { return 58f; } }
        protected override float HeightFraction { get { return 0.86f; } }
        /// <summary>
        /// With no name loaded, the title is the second page word. Otherwise the first page word is
        /// formatted with the display name.
        /// </summary>
        protected override string Title {
            get { return info==null || string.IsNullOrEmpty(info.Name)
                    ? Ep7Window.Word("RAN_ANOTHER_CHAR_WINDOW_PAGE",1,Tr.T("สวมใส่"))
                    : Ep7Net.Printf(Ep7Window.Word("RAN_ANOTHER_CHAR_WINDOW_PAGE",0,Tr.T("ข้อมูล %s")),RanCharName.Display(info.Name)); }
        }

        // A 980x520 panel: worn slots and the render column on the left,
        // identity and compare rows on the right.
        const float Cell=66f, CellGap=8f, LeftW=470f, RowH=32f;
        /// <summary>
        /// With Width 980, RightX is 486 and RightW is 980 - 486 - 8 = 486.
        /// </summary>
        float TopY { get { return HeaderH+2f; } }
        float RightX { get { return LeftW+16f; } }
        float RightW { get { return Width-RightX-8f; } }
        float PreviewW { get { return 158f; } }

        /// <summary>
        /// Sixteen entries, one per SlotOrder position.
        /// </summary>
        readonly Image[] slotBack=new Image[16];
        readonly Image[] slotIcon=new Image[16];
        readonly Text[] slotGrade=new Text[16];
        /// <summary>
        /// Grid position n shows the worn item stored under wire slot SlotOrder[n].
        /// </summary>
        static readonly int[] SlotOrder={0,7,1,14,2,3,8,4,5,11,10,9,17,16,15,18};
        static readonly Color NameInk=new Color(1f,.62f,.25f);
        static readonly Color BadgeInk=new Color(.40f,.68f,1f);
        static readonly Color GradeInk=new Color(1f,.84f,.35f);
        /// <summary>
        /// Higher colours a value where the inspected character beats the local player, and Lower
        /// one where the local player is ahead.
        /// </summary>
        static readonly Color Higher=new Color(1f,.42f,.40f);
        static readonly Color Lower=new Color(.68f,1f,.18f);

        protected override void BuildExtra()
        {
            if (ListContent!=null)
            {
                RectTransform list=ListContent.parent as RectTransform;
                if (list!=null)
                {
                    // Moves the inherited row list into the right column, converting design units
                    // by Scale.
                    list.anchoredPosition=new Vector2(RightX*Scale,-TopY*Scale);
                    list.sizeDelta=new Vector2(RightW*Scale,(Height-TopY-FooterH-8f)*Scale);
                }
            }
            float bodyH=Height-TopY-FooterH-8f;
            RectTransform left=Place(Body,"Wear",new Vector4(8f,TopY,LeftW,bodyH));
            Image leftPanel=left.gameObject.AddComponent<Image>();
            Ep1Theme.SkinPlate(leftPanel,Ep1Theme.Well,Scale); leftPanel.raycastTarget=false;
            float leftPad=6f,gridY=8f,previewX=leftPad+2*Cell+CellGap+6f,renderX=previewX+PreviewW+6f;
            // Two cells per row. Rows 0–3 go left of the preview and rows 4–7 right of it. With
            // previewX 152 and renderX 316: n=0 sits at (6,8), n=7 at (80,230), and n=9 (row 4,
            // side 1) at (390,8).
            for (int n=0;n<SlotOrder.Length;n++)
            {
                int row=n/2,side=n%2; bool right=row>=4; int r=row%4;
                float x=(right?renderX:leftPad)+side*(Cell+CellGap),
                      y=gridY+r*(Cell+CellGap);
                RectTransform b=Place(left,"Slot"+n,new Vector4(x,y,Cell,Cell));
                slotBack[n]=b.gameObject.AddComponent<Image>(); Ep1Theme.SkinSlot(slotBack[n],true);
                slotBack[n].raycastTarget=false;
                RectTransform ic=Place(b,"Icon",new Vector4(5f,5f,56f,56f));
                slotIcon[n]=ic.gameObject.AddComponent<Image>(); slotIcon[n].preserveAspect=true;
                slotIcon[n].raycastTarget=false; slotIcon[n].enabled=false;
                // Grade text sits in the cell's lower right corner and stays blank until Rebuild
                // fills it.
                slotGrade[n]=Label(b,2f,Cell-24f-2f,Cell-5f,24f,string.Empty,GradeInk,11,TextAnchor.LowerRight);
                slotGrade[n].fontStyle=FontStyle.Bold; slotGrade[n].raycastTarget=false;
            }
            const float PreviewH=4*Cell+3*CellGap; // 288
            RectTransform render=Place(left,"Render",new Vector4(previewX,gridY,PreviewW,PreviewH));
            previewImage=render.gameObject.AddComponent<RawImage>();
            previewImage.raycastTarget=false; previewImage.color=Color.white;
            // The preview is created once per window. The two buttons below turn it by -30 and
            // +30.
            preview=RanInventoryPreview3D.Create(previewImage);
            float buttonY=gridY+PreviewH+10f,turnW=(PreviewW-8f)*.5f;
            Button(left,"turnL",previewX,buttonY,turnW,44f,"<",Ep1ListWindow.BtnGrey,delegate{ preview?.Turn(-30f); });
            Button(left,"turnR",previewX+turnW+8f,buttonY,turnW,44f,">",Ep1ListWindow.BtnGrey,delegate{ preview?.Turn(30f); });
            // The four footer buttons split RowWidth after three 8-unit gaps.
            float actionW=(RowWidth-3*8f)/4f;
            Static(Button(Footer,"whisper",0f,4f,actionW,42f,Stat(27,"กระซิบ"),Ep1ListWindow.BtnGrey,Whisper),()=>Stat(27,"กระซิบ"));
            Static(Button(Footer,"friend",actionW+8f,4f,actionW,42f,Stat(28,"เพิ่มเพื่อน"),Ep1ListWindow.BtnGrey,AddFriend),()=>Stat(28,"เพิ่มเพื่อน"));
            Static(Button(Footer,"party",2f*(actionW+8f),4f,actionW,42f,Stat(29,"ชวนปาร์ตี้"),Ep1ListWindow.BtnBlue,InviteParty),()=>Stat(29,"ชวนปาร์ตี้"));
            Static(Button(Footer,"refresh",3f*(actionW+8f),4f,actionW,42f,Stat(30,"รีเฟรช"),Ep1ListWindow.BtnGreen,Refresh),()=>Stat(30,"รีเฟรช"));
        }
        static string Stat(int index,string fallback)
        { return Ep7Window.Word("RAN_ANOTHER_CHAR_WINDOW_STAT_STATIC",index,Tr.T(fallback)); }

        /// <summary>
        /// info is set before Rebuild and the title is set last, because Title reads info.
        /// </summary>
        void Fill(Info data) { info=data; Rebuild(); Show(); SetTitle(Title); }
        protected override void Redraw() { Rebuild(); }

        /// <summary>
        /// Rebuilds every row and slot from info. With no info the list is just left empty.
        /// </summary>
        void Rebuild()
        {
            ClearRows();
            if (info==null) return;
            int cls=info.ClassIndex;
            // ClassIndex is -1 when ClassFlag is not a single bit. That gives an empty class name
            // and, in DressPreview, a hidden preview.
            string clsName=cls>=0?RanCharClassWord.Full(cls):string.Empty;
            // Falls back to the bare school number when no academy word exists.
            string school=RanGameWord.GetOrNull("ACADEMY_NAME",info.School)??info.School.ToString();
            // A private profile shows a hidden-stats note in place of the school.
            Header.text=info.Private
                ? string.Format("Lv. {0}  {1}  ·  {2}",info.Level,clsName,Tr.T("ผู้เล่นซ่อนค่าสเตตัส"))
                : string.Format("Lv. {0}  {1}  ·  {2}",info.Level,clsName,school);
            for (int i=0;i<SlotOrder.Length;i++)
            {
                if (slotIcon[i]==null) continue;
                GameSession.OwnedItem worn;
                // A missing slot, or an item absent from RanItemTable, draws the empty skin with
                // no icon and no hover peek.
                RanItemTable.Item it=info.Worn.TryGetValue(SlotOrder[i],out worn)?RanItemTable.Get(worn.MainId,worn.SubId):null;
                Ep1Theme.SkinSlot(slotBack[i],it==null);
                slotIcon[i].sprite=it!=null?it.Icon:null;
                slotIcon[i].enabled=slotIcon[i].sprite!=null;
                if (it!=null) RanItemPeek.Set(slotIcon[i],worn);
                else { RanItemPeek.Clear(slotIcon[i]); slotIcon[i].raycastTarget=false; }
                // Shows the larger of the two grades. For example, damage 7 and defense 3 gives
                // "+7", and zero shows nothing.
                int stars=it==null?0:Math.Max(worn.GradeDamage,worn.GradeDefense);
                slotGrade[i].text=stars>0?("+"+stars):string.Empty;
            }
            DressPreview(cls);
            Ident(Stat(23,"ชื่อ"),RanCharName.Display(info.Name),NameInk);
            Ident(Stat(24,"อาชีพ"),clsName,Ep1ListWindow.TextOn);
            Ident(Stat(25,"สถาบัน"),school,Ep1ListWindow.TextOn);
            // The "No Guild" placeholder is shown as no club, and "No Badge" is handled the same
            // way below.
            Ident(Stat(26,"คลับ"),string.IsNullOrEmpty(info.Club)||info.Club=="No Guild"?Tr.T("ไม่มีคลับ"):info.Club,Ep1ListWindow.TextOn);
            bool noBadge=string.IsNullOrEmpty(info.Badge)||info.Badge=="No Badge";
            Ident(Stat(31,"ฉายา"),noBadge?Ep7Window.Word("CHARWINDOW_TITLE",0,Tr.T("ไม่มีฉายา")):info.Badge,noBadge?Ep1ListWindow.TextDim:BadgeInk);
            RectTransform header=AddRow(RowH,out Image headerShade);
            headerShade.color=new Color(0f,0f,0f,0f); float rw=RightW;
            Label(header,rw*.44f,0f,rw*.26f,RowH,Tr.T("ของเขา"),Ep1ListWindow.TextDim,12,TextAnchor.MiddleRight);
            Label(header,rw*.71f,0f,rw*.27f,RowH,Tr.T("เทียบกับเรา"),Ep1ListWindow.TextDim,12,TextAnchor.MiddleRight);
            Line(Stat(0,"เลเวล"),info.Level,GameSession.Level);
            // The reborn row appears once feature flags have arrived and reborn is on, or in the
            // sample when it has a reborn value.
            if ((Ep7FeatureState.Received && Ep7FeatureState.IsOn("reborn"))
                || (sample && info.Reborn>0)) Line(Ep7Window.Word("RAN_ANOTHER_CHAR_WINDOW_STAT_STATIC_EX",0,Tr.T("จุติ")),info.Reborn,Ep7Net.Reborn);
            // Compares against summed stats when the session has them, otherwise against base
            // stats.
            bool inspectorStats=GameSession.HasCombatStats;
            // Only these five StatLine rows are hidden for a private profile. Damage, defense, HP
            // and resist rows still show real values.
            StatLine(Stat(1,"พลัง"),info.Pow,inspectorStats?GameSession.SumPow:GameSession.Power);
            StatLine(Stat(2,"ว่องไว"),info.Dex,inspectorStats?GameSession.SumDex:GameSession.Dex);
            StatLine(Stat(3,"สติปัญญา"),info.Spi,inspectorStats?GameSession.SumSpi:GameSession.Spirit);
            StatLine(Stat(4,"แข็งแกร่ง"),info.Str,inspectorStats?GameSession.SumStr:GameSession.Str);
            StatLine(Stat(5,"ความอึด"),info.Sta,inspectorStats?GameSession.SumSta:GameSession.Sta);
            Line(Stat(7,"ความแรงต่ำสุด"),info.DamageLow,GameSession.DamageLow);
            Line(Stat(8,"ความแรงสูงสุด"),info.DamageHigh,GameSession.DamageHigh);
            Line(Stat(9,"ป้องกัน"),info.Defense,GameSession.Defense);
            Line(Stat(10,"ประชิด"),info.Pa,GameSession.PowerMelee);
            Line(Stat(11,"ยิง"),info.Sa,GameSession.PowerRange);
            Line(Stat(12,"พลังงาน"),info.Ma,GameSession.PowerMagic);
            Line(Stat(13,"แม่นยำ"),info.Hit,GameSession.HitRate);
            Line(Stat(14,"หลบหลีก"),info.Avoid,GameSession.AvoidRate);
            Line(Stat(15,"HP"),info.Hp,GameSession.MaxHp);
            Line(Stat(16,"MP"),info.Mp,GameSession.MaxMp);
            Line(Stat(17,"SP"),info.Sp,GameSession.MaxSp);
            Line(Stat(18,"ไฟ"),info.ResFire,GameSession.ResistFire);
            Line(Stat(19,"น้ำแข็ง"),info.ResIce,GameSession.ResistIce);
            Line(Stat(20,"ไฟฟ้า"),info.ResElectric,GameSession.ResistElectric);
            Line(Stat(21,"พิษ"),info.ResPoison,GameSession.ResistPoison);
            Line(Stat(22,"จิตวิญญาณ"),info.ResSpirit,GameSession.ResistSpirit);
        }

        void Ident(string label,string value,Color ink)
        {
            RectTransform row=AddRow(RowH,out _); float rw=RightW;
            Label(row,8f,0f,rw*.36f,RowH,label,Ep1ListWindow.TextDim,12,TextAnchor.MiddleLeft);
            Label(row,rw*.38f,0f,rw*.60f,RowH,value??string.Empty,ink,13,TextAnchor.MiddleLeft).horizontalOverflow=HorizontalWrapMode.Wrap;
        }
        void StatLine(string label,int value,int mine)
        { if (info.Private) Row(label,"---","---",Ep1ListWindow.TextDim); else Line(label,value,mine); }

        /// <summary>
        /// The difference is written from the local player's side. If theirs is 412 and ours 300,
        /// the cell reads "-112" in Higher. If theirs is 96 and ours 150, it reads "+54" in Lower.
        /// N0 adds group separators for the current culture.
        /// </summary>
        void Line(string label,int value,int mine)
        {
            string cmp; Color cmpInk;
            if (value>mine) { cmp="-"+(value-mine).ToString("N0"); cmpInk=Higher; }
            else if (value<mine) { cmp="+"+(mine-value).ToString("N0"); cmpInk=Lower; }
            else { cmp="="; cmpInk=Ep1ListWindow.TextDim; }
            Row(label,value.ToString("N0"),cmp,cmpInk);
        }
        void Row(string label,string value,string cmp,Color cmpInk)
        {
            // Uses the same column fractions as the header row added in Rebuild, so values line up
            // under its two captions.
            RectTransform row=AddRow(RowH,out _); float rw=RightW;
            Label(row,8f,0f,rw*.42f,RowH,label,Ep1ListWindow.TextOn,12,TextAnchor.MiddleLeft);
            Label(row,rw*.44f,0f,rw*.26f,RowH,value,Ep1ListWindow.TextOn,13,TextAnchor.MiddleRight);
            Label(row,rw*.71f,0f,rw*.27f,RowH,cmp,cmpInk,13,TextAnchor.MiddleRight);
        }

        void DressPreview(int cls)
        {
            if (preview==null) return;
            // An unknown class hides the render rather than guessing a body.
            if (cls<0) { previewImage.enabled=false; return; }
            previewImage.enabled=true;
            // A negative sex from SexOf is clamped to 0.
            int sex=Math.Max(0,RanCharClassWord.SexOf(cls));
            // The main-hand look comes from slot 11 when UseArmSub is set, otherwise from slot 5.
            var mainLook=Look(info.UseArmSub?11:5); var sub=Look(1);
            var upper=Look(2); var lower=Look(4); var hand=Look(0); var foot=Look(3);
            preview.SetAppearance(sex,cls,info.Face,info.Hair,
                mainLook.id,sub.id,upper.id,lower.id,info.HairColor,
                sub.r,upper.r,lower.r,mainLook.r,hand.id,hand.r,foot.id,foot.r);
        }
        (int id,int r) Look(int slot)
        {
            GameSession.OwnedItem worn;
            // An empty slot yields (0,-1).
            return info.Worn.TryGetValue(slot,out worn)?worn.AppearanceId:(0,-1);
        }

        /// <summary>
        /// Each footer action does nothing in sample mode or before any data is loaded.
        /// </summary>
        void Whisper()
        { if (sample || info==null) return; RanChatManager.Instance?.Submit("/w "+info.Name); }
        void AddFriend()
        { if (sample || info==null) return; RanFriendClient.Add(info.Name); }
        void InviteParty()
        {
            if (sample || info==null) return;
            // Copies the target's gaea id and name now, so confirming later invites this target
            // even if the window has been refilled.
            int gaea=info.GaeaId; string name=info.Name;
            string question=Ep7Net.Printf(Ep7Net.Text("PARTY_QUESTION",
                Tr.T("ต้องการตั้งปาร์ตี้กับ '%s' หรือไม่?")),RanCharName.Display(name));
            RanConfirmDialog.Ask(Title,question,()=>RanPartyClient.Invite(gaea,name),false);
        }
        /// <summary>
        /// Goes through RequestGaea, so the cooldown and the self check still apply.
        /// </summary>
        void Refresh() { if (sample || info==null) return; RequestGaea(info.GaeaId); }

        public static void ShowSample(Transform canvas,bool privateStats=false)
        {
            // Unlike Open, this does not check Enabled itself. A private sample zeroes the five
            // hidden base stats and uses the "No Badge" placeholder.
            Ep7CharInfoViewWindow w=Get<Ep7CharInfoViewWindow>(ref instance,canvas); if (w==null) return;
            Info d=new Info { CharId=1201, GaeaId=1201, Name="ShadowBlade",
                ClassFlag=2, School=1, Hair=2, HairColor=0, Face=1, Level=195,
                Reborn=0, Club="Crimson Order", DamageLow=2140, DamageHigh=2835,
                Hp=18450, Mp=3120, Sp=2760, Pow=privateStats?0:412,
                Str=privateStats?0:268, Spi=privateStats?0:96, Dex=privateStats?0:205,
                Int=0, Sta=privateStats?0:180, Pa=1320, Sa=210, Ma=145,
                ResFire=34, ResIce=28, ResElectric=31, ResPoison=22,
                ResSpirit=26, Defense=1186, Hit=642, Avoid=418,
                UseArmSub=false, Private=privateStats, Badge=privateStats?"No Badge":"Dragon Slayer" };

            int playerClass=2;
            int grade=9;
            // Slots 11 and 18 are left empty. The grade counts 9, 8, 7, 6, 5, 4 and then back to
            // 9, and it only advances for slots that actually got an item.
            foreach (int slot in SlotOrder)
            {
                if (slot==11 || slot==18) continue;
                RanItemTable.Item pick=SamplePick(slot,playerClass); if (pick==null) continue;
                // Only slot 5 and slots 0–4 get a nonzero grade. Slot 5 puts it in the first of
                // the two grade bytes, and the others use the second.
                byte mainGrade=(byte)(slot==5 || slot<=4?grade:0);
                d.Worn[slot]=new GameSession.OwnedItem(slot,pick.MainId,pick.SubId,
                    1,9000+slot,0,slot==5?mainGrade:(byte)0,
                    slot==5?(byte)0:mainGrade,null,0L,null);
                grade=grade>4?(grade-1):9;
            }
            w.sample=true; w.Fill(d);
        }
        /// <summary>
        /// Picks the usable item with the highest ReqLevelMin, breaking ties by the lower MainId
        /// and then SubId. ReqCharClass 0 means any class, and slot 5 also requires a positive
        /// DamageMax. Returns null when nothing matches.
        /// </summary>
        static RanItemTable.Item SamplePick(int slot,int classFlag)
        {
            int suit=RanItemTable.SuitOfSlot(slot); RanItemTable.Item pick=null;
            foreach (RanItemTable.Item it in RanItemTable.All)
            {
                if (it==null || it.SuitSlot!=suit || string.IsNullOrEmpty(it.Name)
                    || string.IsNullOrEmpty(it.IconResource)) continue;
                if (it.ReqCharClass!=0 && (it.ReqCharClass & classFlag)==0) continue;
                if (slot==5 && it.DamageMax<=0) continue;
                if (pick==null || it.ReqLevelMin>pick.ReqLevelMin || (it.ReqLevelMin==pick.ReqLevelMin &&
                    (it.MainId<pick.MainId || (it.MainId==pick.MainId && it.SubId<pick.SubId)))) pick=it;
            }
            return pick;
        }

        /// <summary>
        /// Plain record filled by Read or ShowSample. Worn is keyed by wire slot number.
        /// </summary>
        public sealed class Info
        {
            public int CharId;
            public int GaeaId;
            public int ClassFlag;
            public int School;
            public int Hair;
            public int HairColor;
            public int Face;
            public int Level;
            public int Reborn;
            public int DamageLow;
            public int DamageHigh;
            public int Hp;
            public int Mp;
            public int Sp;
            public int Pow;
            public int Str;
            public int Spi;
            public int Dex;
            public int Int;
            public int Sta;
            public int Pa;
            public int Sa;
            public int Ma;
            public int ResFire;
            public int ResIce;
            public int ResElectric;
            public int ResPoison;
            public int ResSpirit;
            public int Defense;
            public int Hit;
            public int Avoid;
            public bool UseArmSub;
            public bool Private;
            public string Name=string.Empty;
            public string Club=string.Empty;
            public string Badge=string.Empty;
            /// <summary>
            /// Defaults to 1 until Read sets it.
            /// </summary>
            public float ScaleRange=1f;
            public readonly Dictionary<int,GameSession.OwnedItem> Worn=new Dictionary<int,GameSession.OwnedItem>();

            /// <summary>
            /// Index of the single set bit among bits 0–19. For example, ClassFlag 2 gives 1 and 8
            /// gives 3, while 0 or several bits give -1.
            /// </summary>
            public int ClassIndex
            {
                get
                {
                    for (int i=0;i<20;i++)
                        if (ClassFlag==1<<i) return i;
                    return -1;
                }
            }
        }
    }
}
