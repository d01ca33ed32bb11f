/*
 * The ammo can's own grabbable type, with no behaviour beyond PhysicsProp.
 */
namespace M2Browning;

public class AmmoCanItem : PhysicsProp
{
}
