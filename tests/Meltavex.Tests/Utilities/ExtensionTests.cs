using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Meltavex.Utilities.Extensions;
using Meltavex.Utilities.Extensions.Linq;
using Xunit;

namespace Meltavex.Tests.Utilities
{
    /// <summary>Serialization, stream, LINQ and data helper extensions (028).</summary>
    public class ExtensionTests
    {
        [Serializable]
        public class Study
        {
            public string Accession { get; set; }
            public int? Images { get; set; }
            public DateTime Taken { get; set; }
            public Stream Thumbnail { get; set; }
        }

        public class StudyRow
        {
            public string Accession { get; set; }
            public int Images { get; set; }
            public DateTime? Taken { get; set; }
            public long Thumbnail { get; set; }
            public string Modality { get; } = "CT";
        }

        class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
        }

        // The pluggable serializer (default JsonBinarySerializer) writes an object with its type name and reads it back
        // as that type, streams included; the typed, stream and deep-copy forms agree, and XML serialization round-trips.
        [Fact]
        public void ObjectsRoundTripThroughTheSerializers()
        {
            var study = new Study { Accession = "A1", Images = 3, Taken = new DateTime(2026, 1, 2), Thumbnail = new MemoryStream(new byte[] { 7, 8, 9 }) };

            var copy = Assert.IsType<Study>(study.Serialize().Deserialize());
            Assert.Equal(new byte[] { 7, 8, 9 }, ((MemoryStream)copy.Thumbnail).ToArray());
            Assert.Equal(new DateTime(2026, 1, 2), copy.Taken);
            // A stream that hands out its bytes in short reads round-trips whole.
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            study.Thumbnail = new TrickleStream(bytes);
            Assert.Equal(bytes, ((MemoryStream)((Study)study.Serialize().Deserialize()).Thumbnail).ToArray());
            study.Thumbnail = null;
            Assert.Equal("A1", study.BinarySerialize().BinaryDeserialize<Study>().Accession);
            Assert.Equal(3, study.ToStream().BinaryDeserialize<Study>().Images);
            Assert.NotSame(study, study.DeepCopy());
            Assert.Equal("A1", DataHelpers.GetClone(study).Accession);
            Assert.Null(DataHelpers.GetClone(new StudyRow()));
            Assert.Null(((object)null).Serialize().Deserialize());

            var xml = XMLSerializationHelper.Serialize(new StudyRow { Accession = "X" });
            Assert.Equal("X", XMLSerializationHelper.Deserialize(xml, new StudyRow()).Accession);
            Assert.StartsWith("<StudyRow ", XMLSerializationHelper.SerializeToString(new StudyRow()));
        }

        // LIKE filters ('%' or '*' wildcards, "[%]" for a literal) become StartsWith/EndsWith/Contains/Equals, and NOT LIKE
        // keeps exactly the rest.
        [Theory]
        [InlineData("abc", "abc")]
        [InlineData("abc%", "abc,abcd")]
        [InlineData("*abc", "abc,xabc")]
        [InlineData("a%c", "abc,a%c,ac")]
        [InlineData("%b%", "abc,abcd,xabc")]
        [InlineData("a[%]c", "a%c")]
        public void WhereLikeMatchesSqlLikePatterns(string filter, string expected)
        {
            var values = new[] { "abc", "abcd", "xabc", "a%c", "ac" }.AsQueryable();

            var like = values.WhereLike(v => v, filter).ToArray();

            Assert.Equal(expected, string.Join(",", like));
            Assert.Equal(values.Except(like), values.WhereNotLike(v => v, filter));
        }

        [Fact]
        public void ContainsAnyMatchesAnyFilterAndNoFiltersKeepAll()
        {
            var values = new[] { "abc", "abcd", "xabc", "ac" }.AsQueryable();

            Assert.Equal(new[] { "abcd", "xabc" }, values.ContainsAny(v => v, new[] { "bcd", "", "xa" }));
            Assert.Equal(new[] { "ac" }, values.ContainsAny(v => v, new[] { "ac" }));
            Assert.Equal(values, values.ContainsAny(v => v, new string[0]));
        }

        // A copy through a stream yields its MD5 and leaves the copy rewound; MD5 strings convert both ways.
        [Fact]
        public void CopyGivesTheChecksumOfWhatWasCopied()
        {
            var data = Encoding.UTF8.GetBytes("DICOM payload");
            var source = new MemoryStream(data) { Position = 5 };
            var destination = new MemoryStream();

            var checksum = source.CopyToGetChecksum(destination, 4);

            Assert.Equal(MD5.Create().ComputeHash(data), checksum);
            Assert.Equal(0, destination.Position);
            Assert.Equal(data, destination.StreamToBytes());
            Assert.Equal(checksum, checksum.ToMd5EncodedString().FromMd5EncodedString());
            Assert.Equal(checksum.ToChecksumString(), checksum.ToMd5EncodedString());
            Assert.Throws<ArgumentException>(() => "ABCD".FromMd5EncodedString());
        }

        // ExtractData copies same-named properties of the same (or nullable) type, a null nullable as its default; the
        // equality helper compares public properties except the ignored ones.
        [Fact]
        public void ExtractDataCopiesMatchingProperties()
        {
            var row = new StudyRow { Images = 5, Thumbnail = 9 };

            row.ExtractData(new Study { Accession = "A2", Images = null, Taken = new DateTime(2026, 5, 6), Thumbnail = new MemoryStream() });

            Assert.Equal("A2", row.Accession);
            Assert.Equal(0, row.Images);
            Assert.Equal(new DateTime(2026, 5, 6), row.Taken);
            Assert.Equal(9, row.Thumbnail);
            Assert.False(DataHelpers.PublicInstancePropertiesEqual(row, new StudyRow { Accession = "A2", Thumbnail = 9 }));
            Assert.True(DataHelpers.PublicInstancePropertiesEqual(row, new StudyRow { Accession = "A2", Thumbnail = 9 }, "Taken"));
        }
    }
}
