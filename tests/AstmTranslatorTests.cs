using System;
using System.Linq;
using System.Threading;
using prineTia.Framework;
using Xunit;

namespace prineTia.Tests
{
    /// <summary>A part on xAstmTranslatorBase, run by the engine, with the analyser played over E1381.</summary>
    internal sealed class AstmPart : IDisposable
    {
        public readonly Guid Uid = Guid.NewGuid();
        public readonly DevicePlayer Dev = new DevicePlayer();
        public readonly EngineHarness H = new EngineHarness();

        /// <summary>type_: "Namespace.Class" under prineTia.Translator (the assembly is the namespace).</summary>
        public AstmPart(string type_, params string[] lines_)
        {
            string ns = "prineTia.Translator." + type_.Split('.')[0];
            H.Start(EngineHarness.Module(Uid, "astm", $"prineTia.Translator.{type_}, {ns}", Dev.Port, lines_));
        }

        /// <summary>A record: its type, then (field number, text) pairs.</summary>
        public static string R(string type_, params (int, string)[] fields_)
        {
            var f = Enumerable.Repeat(string.Empty, fields_.Max(x => x.Item1)).ToArray();
            f[0] = type_;
            foreach (var x in fields_)
                f[x.Item1 - 1] = x.Item2;
            return string.Join("|", f) + "\r";
        }

        public const string H1 = "H|\\^&\r";
        public const string L1 = "L|1|N\r";

        /// <summary>The device sends a message; the results the DS gets next.</summary>
        public xAstmStorage Result(string astm_)
        {
            Astm1381Device.Send(Dev, astm_);
            return Astm.Of(H.WaitFor<xwmResults>());
        }

        /// <summary>The DS routes an ASTM order to the part; its message uid.</summary>
        public Guid Order(string astm_)
        {
            var o = new xwmOrder { BlobType = kvKey.xAstm, BinaryBlob = PacketEncoding.GetBytes(astm_) };
            H.SendFromDataServer(Uid, o);
            Thread.Sleep(500);
            return o.MessageUid;
        }

        /// <summary>The device sends a query; the message the host answers with.</summary>
        public xAstmStorage Query(string astm_)
        {
            Astm1381Device.Send(Dev, astm_);
            return Received();
        }

        public xAstmStorage Received()
        {
            var s = new xAstmStorage();
            Assert.True(s.Deserialize(new PacketBuffer(PacketEncoding.GetBytes(Astm1381Device.Receive(Dev)))));
            return s;
        }

        public xwmStatus Status(Guid order_, kvStatusCode code_)
        {
            var st = H.WaitFor<xwmStatus>();
            Assert.Equal(order_, st.RefMessageUid);
            Assert.Equal(code_, st.StatusCode);
            return st;
        }

        public void Dispose()
        {
            H.Dispose();
            Dev.Dispose();
        }
    }

    /// <summary>013 ID NOW, 017 SelneDor, 032 TeldeTra: results on unchanged.</summary>
    public class AstmPassThroughTests
    {
        [Theory]
        [InlineData("J013.1", "IDNOW.IDNOW")]
        [InlineData("J017.1", "SelneDor.SelneDor")]
        [InlineData("J032.1", "TeldeTra.TeldeTra")]
        public void ResultsAreForwardedUnchanged(string job_, string type_)
        {
            using (var a = new AstmPart(type_))
            {
                string msg = "H|\\^&|||IDNOW^1.0\rP|1|PAT13\rO|1|ACC13||^^^FLUAB|R\rR|1|^^^FLUA|NEG|||N||F\rL|1|N\r";
                Assert.Equal(msg, a.Result(msg).ToString());
            }
        }
    }
}
