/*
 * Lists the resource store kinds: common or not, short or block.
 */
namespace GarreLix.RDB.View.Resources
{
  public enum StoreTypes: int
  {
    CommonShortResources,
    CommonBlockResources,
    ShortResources,
    BlockResources,
  }
}
