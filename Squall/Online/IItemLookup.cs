/*
 * Declares lookups from an item id or a rarity to its definition.
 */
using Squall.Simulation;

namespace Squall.Online
{
    public interface IItemLookup
    {
        ItemDefinition Item(int id);
        RarityDefinition Rarity(Rarity rarity);
    }
}
