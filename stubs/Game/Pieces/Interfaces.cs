// Stand-in for the game's interaction and damage interfaces (assembly_valheim), written from the mod's calls.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public enum DestructibleType
{
    Default,
    Tree
}
