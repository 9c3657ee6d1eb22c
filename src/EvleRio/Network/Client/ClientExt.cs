/*
 * Extension methods that turn a string, or a command number plus a payload, into one byte array
 * and pass it to the client's SendData, so framing and queueing stay with the client. Text is
 * encoded with the client's Settings.Encoding, and the command forms are packed with
 * NetPack.Pack2.
 */
using System;
using System.Text;

using EvleRio.Network.Helpers;

namespace EvleRio.Network.Client
{
    public static class ClientExt
    {
        public static void SendText(
            this IClient client,
            string message)
        {
            client.SendData(client.Settings.Encoding.GetBytes(message));
        }

        public static void SendTextCmd(
            this IClient client,
            int command,
            string message)
        {
            client.SendData(
                NetPack.Pack2(
                    command,
                    client.Settings.Encoding.GetBytes(message)));
        }

        public static void SendDataCmd(
            this IClient client,
            int command,
            byte[] data)
        {
            client.SendData(
                NetPack.Pack2(
                    command,
                    data));
        }

        public static void SendDataCmdMulti(
            this IClient client,
            int command,
            params object[] toPack)
        {
            // The command goes in front of the caller's values. For command 7 and ("a", 3), Pack2
            // receives (7, "a", 3).
            var data = new object[toPack.Length + 1];
            data[0] = command;
            Array.Copy(
                toPack,
                0,
                data,
                1,
                toPack.Length);

            client.SendData(
                NetPack.Pack2(
                    data));
        }
    }
}
