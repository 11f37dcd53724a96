namespace RanUnityClient.UI.Hud
{
    /// <summary>The target list's two pages, as kept in its saved setting.</summary>
    public enum TargetListTab { Player = 0, Mob = 1 }
}
