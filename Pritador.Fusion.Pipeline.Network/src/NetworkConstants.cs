namespace Pritador.Fusion.Pipeline.Network;

public static class NetworkConstants
{
   /// <summary>
   /// Socket resource
   /// </summary>
   public const string SocketResource = "network/socket";
}
