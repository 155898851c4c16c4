// Stand-in for the certificate the MyScript engine's maker issues to a licensee: none is issued
// here, so it holds no key and the stand-in Engine.Create refuses it.
namespace MyScript.Certificate
{
    public static class MyCertificate
    {
        public static readonly byte[] Bytes = new byte[0];
    }
}
