namespace Hunter_Legacy
{
    /// <summary>The technique a source belongs to; Any is only an on-proc trigger.</summary>
    public enum HunterTechniqueType
    {
        None,
        Any,
        Archer,
        Crossbowman
    }

    /// <summary>What a source names: a status effect the player has, or an equipped item's prefab.</summary>
    public enum HunterTechniqueSourceType
    {
        StatusEffect,
        Item
    }
}
