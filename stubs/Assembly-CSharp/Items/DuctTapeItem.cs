// Stand-in for the game's assembly (Assembly-CSharp): the duct-tape item, whose static merge the plug-in calls
// to rebuild a merged gun on a teammate. The stand-in records the merge on the target gun; no gun rules.
public class DuctTapeItem : PlayerItem
{
    public static void DuctTapeGuns(Gun merged, Gun target)
    {
        if (merged == null || target == null) return;
        if (target.DuctTapeMergedGunIDs == null) target.DuctTapeMergedGunIDs = new System.Collections.Generic.List<int>();
        target.DuctTapeMergedGunIDs.Add(merged.PickupObjectId);
    }
}
