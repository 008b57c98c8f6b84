// Stand-in for the game's GamepadGlyphs (assembly_valheim), written from the mod's calls: which pad's button names to show.
public enum GamepadGlyphs
{
    NotMapped,
    Xbox,
    PlayStation,
    Switch
}
