// Stand-in for the BetterOutline UI effect (global BetterOutline): an outline effect; no mesh here.
public class BetterOutline : UnityEngine.UI.Shadow
{
}
