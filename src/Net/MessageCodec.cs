using Mirror;

namespace SweepersHeaven.Net;

/// <summary>
/// No weaver runs on a plug-in, so the plugin's messages get their writers and readers here, field by
/// field. HostSettings starts with Protocol, so a host of another version is still read and refused.
/// </summary>
internal static class MessageCodec
{
    internal static void Register()
    {
        Writer<SweepRequest>.write = (writer, request) =>
        {
            writer.WriteUInt(request.Sequence);
            writer.WriteUInt(request.Target);
            writer.WriteByte((byte)request.Action);
            writer.WriteUInt(request.Vehicle);
        };
        Reader<SweepRequest>.read = reader => new()
            { Sequence = reader.ReadUInt(), Target = reader.ReadUInt(), Action = (SweepAction)reader.ReadByte(), Vehicle = reader.ReadUInt() };
        Writer<HostSettings>.write = (writer, settings) =>
        {
            writer.WriteByte(settings.Protocol);
            writer.WriteBool(settings.Enabled);
            writer.WriteFloat(settings.Radius);
            writer.WriteInt(settings.Limit);
            writer.WriteFloat(settings.Cooldown);
            writer.WriteBool(settings.Throw);
            writer.WriteBool(settings.Vehicle);
        };
        Reader<HostSettings>.read = reader => new()
        {
            Protocol = reader.ReadByte(), Enabled = reader.ReadBool(), Radius = reader.ReadFloat(), Limit = reader.ReadInt(),
            Cooldown = reader.ReadFloat(), Throw = reader.ReadBool(), Vehicle = reader.ReadBool()
        };
        Writer<ProductMotion>.write = (writer, motion) =>
        {
            writer.WriteUInt(motion.Id);
            writer.WriteVector3(motion.Position);
            writer.WriteQuaternion(motion.Rotation);
        };
        Reader<ProductMotion>.read = reader => new() { Id = reader.ReadUInt(), Position = reader.ReadVector3(), Rotation = reader.ReadQuaternion() };
    }
}
