/*
 * Typed client for an HTTP server that answers in JSON. Each public getter builds a relative query
 * from an endpoint name and, mostly, the vdp/from/to parameters made by Period and Time. It
 * fetches the query synchronously through the shared Get and deserializes the answer into the
 * plain field classes declared alongside. The base address is read from STP_SERVER once, when each
 * client is constructed. FileClient reuses Connect and Time to download raw bytes from the same
 * server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace DataClients
{
    /// <summary>
    /// Технологический цикл ВДП
    /// </summary>
    public class TechCycle
    {
        // The values index Names.techCycle.
        public enum Operation
        {
            /// <summary>
            /// Numeric values follow declaration order, from Melting = 0 to Finish = 16. An integer
            /// index in the JSON maps to a member by that number, so inserting or reordering
            /// members shifts every mapping.
            /// </summary>
            Melting, HotTopping, Cooling, Unloading, Loading, Welding, Pumping, Starting,
            Leakage, Heating, Venting, Idle, Preparation, Ignition, Pause, Stop, Finish
        }

        public Operation index;
        public DateTime start;
        public DateTime end;
    }

    /// <summary>
    /// Аналоговые и дискретные ряды по номеру сигнала; null - отсутствие значения
    /// </summary>
    public class AnalogDiscret
    {
        /// <summary>
        /// These field names are the JSON keys to match; under the web defaults the match ignores
        /// case.
        /// </summary>
        public Dictionary<int, List<Tuple<DateTime, double?>>> an;
        public Dictionary<int, List<Tuple<DateTime, bool?>>> di;
    }

    /// <summary>
    /// Паспорт плавки
    /// </summary>
    public class Pasport
    {
        public string pass;
        public string numPasport;
        public int numVDP;
        public DateTime time_start;
        public DateTime time_end;

        public override string ToString()
        {
            // D2 pads the furnace number, so 4 prints as "04".
            return pass + "\t" + numPasport + "\tVDP " + numVDP.ToString("D2") + "\t" + time_start.ToString("yyyy.MM.dd HH:mm:ss") + "\t" + time_end.ToString("yyyy.MM.dd HH:mm:ss");
        }
    }

    /// <summary>
    /// Сообщение протокола; id = 0 - текст протокола
    /// </summary>
    public class IshData
    {
        public DateTime time;
        public int id;
        public string value;
    }

    /// <summary>
    /// Событие защиты
    /// </summary>
    public class Protect
    {
        public DateTime time;
        public int id;
        public int value;
    }

    /// <summary>
    /// Клиент STP-сервера: HTTP с ответами в JSON, адрес в переменной окружения STP_SERVER
    /// </summary>
    public class STPClient
    {
        /// <summary>
        /// The web defaults use camelCase, case-insensitive names, and IncludeFields is needed
        /// because every data class here exposes public fields rather than properties.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { IncludeFields = true };
        /// <summary>
        /// The address is fixed when the instance is built, so changing STP_SERVER affects only
        /// clients created afterwards.
        /// </summary>
        readonly HttpClient http = Connect();

        internal static HttpClient Connect()
        {
            return new HttpClient() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("STP_SERVER") ?? "http://localhost:5000/") };
        }

        static string Period(DateTime from, DateTime to, ushort numVDP)
        {
            // For example, vdp 37 from midnight 13 July 2020 gives
            // "?vdp=37&from=2020-07-13T00:00:00.000&to=…".
            return "?vdp=" + numVDP + "&from=" + Time(from) + "&to=" + Time(to);
        }

        internal static string Time(DateTime dt)
        {
            // The invariant culture keeps ':' and '-' literal whatever the machine's culture, and
            // no zone suffix is written.
            return dt.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        T Get<T>(string query)
        {
            // The query is relative, so BaseAddress must end in '/' for it to be appended rather
            // than replace the last path segment. A non-success status makes GetStringAsync fail,
            // and .Result rethrows that failure wrapped in an AggregateException.
            return JsonSerializer.Deserialize<T>(http.GetStringAsync(query).Result, options);
        }

        public List<TechCycle> GetTechCycle(DateTime from, DateTime to, ushort numVDP)
        {
            return Get<List<TechCycle>>("techcycle" + Period(from, to, numVDP));
        }

        public AnalogDiscret GetAnalogDiscret(DateTime from, DateTime to, ushort numVDP)
        {
            return Get<AnalogDiscret>("analogdiscret" + Period(from, to, numVDP));
        }

        public (string pass, string numPasport)[] GetListPasport(DateTime day)
        {
            // Only pass and number survive the projection; the day is sent with its time of day
            // included.
            return Get<Pasport[]>("pasports?day=" + Time(day)).Select(p => (p.pass, p.numPasport)).ToArray();
        }

        public Pasport GetPasport(string numPasport)
        {
            // Escaping keeps characters such as '&' or spaces in a number from breaking the query
            // string.
            return Get<Pasport>("pasport?num=" + Uri.EscapeDataString(numPasport));
        }

        public List<IshData> GetIshData(DateTime from, DateTime to, ushort numVDP)
        {
            return Get<List<IshData>>("ish" + Period(from, to, numVDP));
        }

        public List<Protect> GetProtectData(DateTime from, DateTime to, ushort numVDP)
        {
            return Get<List<Protect>>("protect" + Period(from, to, numVDP));
        }
    }

    /// <summary>
    /// Архивные файлы (DBF) с того же STP-сервера
    /// </summary>
    public class FileClient
    {
        readonly HttpClient http = STPClient.Connect();

        public byte[] GetFile(DateTime day, ushort numVDP, ushort num)
        {
            // The request blocks, and a not-found answer surfaces as an exception rather than an
            // empty array.
            return http.GetByteArrayAsync("file?day=" + STPClient.Time(day) + "&vdp=" + numVDP + "&num=" + num).Result;
        }
    }
}
