/*
 * Runs xUnit tests against a local HTTP server loaded from the STPServer assembly. The StubServer
 * fixture starts that server in-process on a free loopback port and sets STP_SERVER before any
 * test builds a client. Tests compare client results with known archive values and check the SZO
 * interval rule and PDF page counts. They also invoke private static methods of Tests.Program
 * through reflection, and the methods that write files run inside a fresh temporary current
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using DataClients;
using Mailing;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// Starts the stand-in STP server with its sample archive on a free loopback port.
    /// </summary>
    public class StubServer
    {
        /// <summary>
        /// xUnit builds the fixture once for the class, so every client created by the tests picks
        /// up this address.
        /// </summary>
        public StubServer() => Environment.SetEnvironmentVariable("STP_SERVER", Start());

        // Another stand-in, given "--data DIR", serves another archive; returns its address.
        public static string Start(params string[] args)
        {
            // Port 0 lets the OS pick a free port; the listener is stopped right after so the
            // server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            MethodInfo main = Assembly.Load("STPServer").EntryPoint;
            // The entry point blocks while serving, so it runs on a pool thread; "--urls" is
            // appended to the caller's arguments.
            Task.Run(() => main.Invoke(null, new object[] { args.Concat(new[] { "--urls", url }).ToArray() }));
            using var http = new HttpClient();
            // The server is polled with a cheap request. The filter allows 100 failed tries 100 ms
            // apart, about 10 s, and the next failure propagates.
            for (int i = 0; ; i++)
            {
                try { http.GetStringAsync(url + "protect?vdp=0&from=2000-01-01&to=2000-01-01").Wait(); return url; }
                catch when (i < 100) { Thread.Sleep(100); }
            }
        }
    }

    // One class, so the tests that change the current directory never run side by side.
    public class JobTests : IClassFixture<StubServer>
    {
        static DateTime T(string s) => DateTime.Parse(s);

        /// <summary>
        /// GetMethod returns null for a missing name, which then fails at Invoke.
        /// </summary>
        static MethodInfo ProgramTest(string name) =>
            Assembly.Load("Tests").GetType("Tests.Program").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

        static string InTempDirectory(Action action)
        {
            string dir = Directory.CreateTempSubdirectory().FullName, old = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            // The previous directory is restored even if the action throws, and the path is
            // returned so files can be checked afterwards.
            try { action(); } finally { Directory.SetCurrentDirectory(old); }
            return dir;
        }

        [Fact]
        public void ArchiveFileIsTheDayDbfInCp866()
        {
            // Code page 866 is not available on .NET without registering this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The day is computed from now because the archive dates this file relative to the
            // server's start day; one day later there is no entry, and the 404 makes the call
            // throw.
            var bytes = new FileClient().GetFile(DateTime.Now.AddDays(-46), 34, 00);
            Assert.Equal(0x03, bytes[0]);
            Assert.Contains("Работа СЗО", Encoding.GetEncoding(866).GetString(bytes));
            Assert.ThrowsAny<Exception>(() => new FileClient().GetFile(DateTime.Now.AddDays(-45), 34, 00));
        }

        [Fact]
        public void TechCyclesOverlappingThePeriod()
        {
            var tq = new STPClient().GetTechCycle(T("2020-07-01"), T("2020-07-10"), 16);
            // The first cycle starts before the period but ends inside it, so the overlap filter
            // keeps it.
            Assert.Equal(new[] { T("2020-06-30 20:00"), T("2020-07-02 08:00") }, tq.Select(c => c.start));
            Assert.Equal(TechCycle.Operation.Pumping, tq[0].index);
        }

        [Fact]
        public void SeriesStartWithTheLastSampleBeforeThePeriod()
        {
            var result = new STPClient().GetAnalogDiscret(T("2020-07-14"), T("2020-07-14 23:59:59"), 37);
            // The series opens with the last sample before the period, 13 July 13:20, then the
            // samples inside it.
            Assert.Equal(new[] { Tuple.Create(T("2020-07-13 13:20"), (double?)20), Tuple.Create(T("2020-07-14 09:00"), (double?)40) }, result.an[13]);
            // A missing value arrives as null rather than being dropped.
            Assert.Null(result.an[0][1].Item2);
            Assert.Equal(Tuple.Create(T("2020-07-13 15:50"), (bool?)false), result.di[22][0]);
        }

        [Fact]
        public void PasportsOfADayAndOnePasport()
        {
            var client = new STPClient();
            // The 15:00 query still matches because the server compares dates only.
            Assert.Equal(new[] { ("20-3701", "P2020072001") }, client.GetListPasport(T("2020-07-20 15:00")));
            var pasport = client.GetPasport("P2020072001");
            Assert.Equal((37, T("2020-07-20 08:00"), T("2020-07-20 14:00")), (pasport.numVDP, pasport.time_start, pasport.time_end));

            // test5 asks for a random one of the last ten days, which here holds no passports.
            string dir = Directory.CreateTempSubdirectory().FullName, url = Environment.GetEnvironmentVariable("STP_SERVER");
            foreach (var name in new[] { "techcycles", "analog", "discret", "pasports", "ish", "protect", "files" })
                File.WriteAllText(Path.Combine(dir, name + ".json"), "[]");
            // A second server with empty archives replaces the address, and the finally block
            // restores it for later tests.
            Environment.SetEnvironmentVariable("STP_SERVER", StubServer.Start("--data", dir));
            try { ProgramTest("test5").Invoke(null, null); }
            finally { Environment.SetEnvironmentVariable("STP_SERVER", url); }
        }

        [Fact]
        public void ProtocolMessagesInThePeriod()
        {
            var data = new STPClient().GetIshData(T("2020-07-20 08:00"), T("2020-07-20 14:00"), 37);
            Assert.Equal(new[] { 0, 3 }, data.Select(m => m.id));
            Assert.StartsWith("8-CAL-32-031", data[0].value);
        }

        [Fact]
        public void ProtectionsInThePeriodInTimeOrder()
        {
            var prot = new STPClient().GetProtectData(T("2021-05-10"), T("2021-05-25"), 3);
            // The order is by time, and value 1 is followed by value 0 for the same id.
            Assert.Equal(new[] { (T("2021-05-12 08:00"), 35, 1), (T("2021-05-12 09:00"), 35, 0) }, prot.Select(p => (p.time, p.id, p.value)));
        }

        [Fact]
        public void SZOWorksFollowTest4Rule()
        {
            // The mode 6 cycle is left out for low water pressure, mode 2 is never counted and the
            // spans that start before 08:00 or end after 10:00 are clipped to their cycle.
            var works = CollectData.GetSZOWorks(T("2020-07-13"), T("2020-07-13 23:59:59"), 37);
            Assert.Equal(new[] {
                (TechCycle.Operation.Melting, T("2020-07-13 08:00"), T("2020-07-13 09:00")),
                (TechCycle.Operation.Melting, T("2020-07-13 09:30"), T("2020-07-13 10:00")),
                (TechCycle.Operation.Preparation, T("2020-07-13 11:00"), T("2020-07-13 11:30")) },
                works.Select(w => (w.tc.index, w.tStart, w.tEnd)));
            // Furnace 1 has no cycles that day, so the method returns before fetching any series.
            Assert.Empty(CollectData.GetSZOWorks(T("2020-07-13"), T("2020-07-13 23:59:59"), 1));
        }

        [Fact]
        public void SZOPdfHasAPageForEachFurnaceThatWorked()
        {
            var works = CollectData.GetSZOWorks(T("2020-07-13"), T("2020-07-13 23:59:59"), 37);
            // Three furnaces with the middle one empty should give two pages.
            var data = new List<List<SZOWork>> { works, new List<SZOWork>(), works };
            string dir = InTempDirectory(() => CreatePDF.PDFSZO(data, T("2020-07-13")));
            Assert.Equal(2, PdfReader.Open(Path.Combine(dir, "SZO_2020-07-13.pdf"), PdfDocumentOpenMode.Import).PageCount);
            // When every list is empty, only the "no work" page is written.
            dir = InTempDirectory(() => CreatePDF.PDFSZO(new List<List<SZOWork>> { new List<SZOWork>() }, T("2020-07-14")));
            Assert.Equal(1, PdfReader.Open(Path.Combine(dir, "SZO_2020-07-14.pdf"), PdfDocumentOpenMode.Import).PageCount);
        }

        [Fact]
        public void Test14WritesLossOfLinkReport()
        {
            string dir = InTempDirectory(() => ProgramTest("test14").Invoke(null, null));
            var total = File.ReadAllLines(Path.Combine(dir, "total.txt"));
            // The last five characters of each line name the furnace, and the lines must come out
            // already sorted.
            Assert.Equal(new[] { "vdp04", "vdp03", "vdp44", "vdp03" }, total.Select(l => l.Substring(l.Length - 5)));
            Assert.Equal(total.OrderBy(l => l), total);
            Assert.All(total, l => Assert.Matches(@"\t(035\tОтс. связь ГМП|105\tОтс. связь AB )\t", l));
            // One file per furnace that had records, plus the total.
            Assert.Equal(new[] { "03.txt", "04.txt", "44.txt", "total.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, "03.txt")).Length);
        }

        [Fact]
        public void MultipluWrapsOnOverflow()
        {
            Assert.Equal(42, CustomMath.multiplu(6, 7));
            // 2147483647 × 2 = 4294967294 = 2^32 − 2, which wraps to −2 in 32-bit arithmetic.
            Assert.Equal(-2, CustomMath.multiplu(int.MaxValue, 2));
        }
    }
}
