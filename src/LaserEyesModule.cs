/*
 * Registers the LabFusion module that carries laser-eye network messages. LaserEyesData is the
 * 13-byte shot payload (a target id byte plus an aim point), and LaserEyesMessage passes each
 * payload from a known sender on to LaserEyesSync.Receive.
 */
using System;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Gamemodes;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace BoneMenu;

public class LaserEyesSyncModule : Module
{
    public override string Name => "AlphaClip Laser Eyes";
    public override string Author => "telvania";
    public override Version Version => new Version(1, 1, 0);
    public override ConsoleColor Color => ConsoleColor.Red;

    protected override void OnModuleRegistered()
    {
        try
        {
            // Both handlers are registered in one try, so a failure on the first also skips the
            // NPC-kill handler.
            ModuleMessageManager.RegisterHandler<LaserEyesMessage>();
            ModuleMessageManager.RegisterHandler<LaserEyesNpcKillMessage>();
        }
        catch (Exception ex)
        {
            Melon<Main>.Logger.Warning("Laser eyes sync handler failed: " + ex.Message);
        }
    }

    protected override void OnModuleUnregistered() { }
}

public sealed class LaserEyesData : INetSerializable
{
    public byte Target;
    public float X, Y, Z;
    /// <summary>
    /// One byte plus three 4-byte floats gives 13 bytes.
    /// </summary>
    public int? GetSize() => sizeof(byte) + sizeof(float) * 3;
    public void Serialize(INetSerializer serializer)
    {
        // Fields are serialized in a fixed order, which both sender and receiver rely on.
        serializer.SerializeValue(ref Target);
        serializer.SerializeValue(ref X);
        serializer.SerializeValue(ref Y);
        serializer.SerializeValue(ref Z);
    }
}

public class LaserEyesMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
    {
        LaserEyesData data = received.ReadData<LaserEyesData>();
        // Messages without data or without a sender id are dropped, since Receive needs both.
        if (data == null || !received.Sender.HasValue) return;
        LaserEyesSync.Receive(received.Sender.Value, data);
    }
}
