/*
 * Plain data holder: a tier, a yield, weak, plant and creature flags, and two strings.
 */
namespace WellStocked;

internal sealed class Origin
{
    public int Tier;
    public bool Weak;
    public float Yield;
    public bool Plant;
    public bool Creature;
    public string Label;
    public string Friendly;
}
