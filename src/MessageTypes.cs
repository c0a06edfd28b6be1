/*
 * Gives each message kind its one-byte code: the value is the member's position counted from 0, so
 * the order of members is the wire format, and inserting, removing or reordering one shifts every
 * later code for clients built on the old order.
 */
namespace Room
{
    /// <summary>The first byte of a message from a client.</summary>
    public enum ReceiveMessageType : byte
    {
        Join,
        Reconnect,
        MovePlayer,
        NoMovePlayer,
        PlayerAnimation,
        MobAnimation,
        PlayerTool,
        CreateBullet,
        EnvironmentDamage,
        MobDamage,
        PlayerDamage,
        ChatMessage,
        BuildingDamage,
        PlayerHeal,
        CreateBuilding,
        PlayerRespawn,
        AcceptClan,
        JoinClan,
        LeaveClan,
        CreateClan,
        DestroyClan,
        ChangeAbilitys,
        /// <summary>
        /// GetPing, code 22, carries no fields; the server answers with a one-byte Ping, which the
        /// tests use to know that every earlier reply has arrived.
        /// </summary>
        GetPing
    }

    /// <summary>The first byte of a message to a client.</summary>
    public enum SendMessageType : byte
    {
        Update,
        Exception,
        Join,
        PlayerJoin,
        PlayerQuit,
        Reconnect,
        MapUpdate,
        PlayerAnimation,
        MobAnimation,
        Tool,
        CreateBullet,
        EnvironmentDamage,
        MobDamage,
        PlayerDamage,
        Message,
        BuildingDamage,
        PlayerHeal,
        CreateBuilding,
        Respawn,
        AcceptClan,
        RequestJoinClan,
        LeaveClan,
        CreateClan,
        DestroyClan,
        ChangeAbilitys,
        Ping,
        MobRPC,
        NewMob,
        NewEnvironment,
        NewStatue,
        StatueChangeTarget,
        DestroyStatue
    }

    /// <summary>The second byte of an Exception message.</summary>
    public enum ExceptionType : byte
    {
        ServerFull,
        DoesntDisconnected
    }

    /// <summary>Who fired a bullet.</summary>
    public enum ObjectType : byte
    {
        Player
    }
}
