namespace M2Browning
{
    // Message codes, sent as the first byte of every message on the mod's channel.
    public enum Op : byte
    {
        MountRequest, Dismount, State, Aim, Fire, Shots, HitPlayer, BigHit, Boom, LoadAmmo
    }
    // Why the host sent a State message.
    public enum StateReason : byte
    {
        Sync, Mounted, Dismounted, Ammo, Loaded
    }
}
