// Stand-in for the game's IDestructible and Hoverable interfaces: something that takes hits, something that shows a hover text.
public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
