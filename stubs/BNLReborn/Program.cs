// Stand-in for the BNL Reborn game: asks the launcher's credential broker for its sign-in ticket and prints it.
using System.IO.Pipes;
using System.Text;

if (args is not ["--auth-pipe", var pipeName])
{
    Console.Error.WriteLine("usage: BNLReborn --auth-pipe NAME");
    return 2;
}
using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
pipe.Connect(10_000);
pipe.WriteByte(1);
pipe.Flush();
using var reader = new BinaryReader(pipe, Encoding.UTF8);
if (reader.ReadByte() != 0)
{
    Console.Error.WriteLine("Sign-in failed: " + reader.ReadString());
    return 1;
}
Console.WriteLine("Ticket: " + reader.ReadString());
Console.WriteLine("Steam id: " + reader.ReadUInt64());
Console.WriteLine("Display name: " + reader.ReadString());
return 0;
