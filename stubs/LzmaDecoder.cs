// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA.Decoder, whose NuGet package is not
// served here. It holds only the members PayloadStaging calls and hands the decoding on to
// SharpCompress's LzmaStream.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    internal sealed class Decoder
    {
        private byte[] properties;

        internal void SetDecoderProperties(byte[] properties)
        {
            this.properties = properties;
        }

        // Progress is not reported, so the last argument is ignored.
        internal void Code(Stream input, Stream output, long inputSize, long outputSize, object progress)
        {
            new LzmaStream(properties, input, inputSize, outputSize).CopyTo(output);
        }
    }
}
