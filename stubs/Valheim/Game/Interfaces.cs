// Stand-in for the game's interaction interfaces: Hoverable (what the crosshair shows), Interactable (the use key and
// using an item on an object) and TextReceiver (the owner of an open text dialog).
public interface Hoverable
{
    string GetHoverText();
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
