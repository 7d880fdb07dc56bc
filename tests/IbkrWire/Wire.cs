using System.Text;

namespace ElsaLor.Tests.IbkrWire;

/// <summary>Builds a message payload field by field, as the gateway sends it.</summary>
static class Wire
{
    public static byte[] Payload(params string[] fields) =>
        Encoding.UTF8.GetBytes(string.Concat(fields.Select(f => f + "\0")));
}
