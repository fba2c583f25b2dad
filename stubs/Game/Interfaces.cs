// Stand-in for the game's interaction interfaces (not the real game code): Hoverable, Interactable and
// IDoodadController, with only the members the mod and the actor stand-ins call.
using UnityEngine;

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

// Something a player steers while attached to it (a ship's helm).
public partial interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
