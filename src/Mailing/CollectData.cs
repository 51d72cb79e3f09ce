using System;
using System.Collections.Generic;
using System.Linq;

using DataClients;

namespace Mailing
{
    /// <summary>
    /// Интервал работы СЗО внутри технологического цикла
    /// </summary>
    public class SZOWork
    {
        public TechCycle tc;
        public DateTime tStart;
        public DateTime tEnd;
    }

    public static class CollectData
    {
        /// <summary>
        /// Интервалы работы СЗО (дискретный 22) одной ВДП за период, по правилу test4:
        /// режимы 12, 16 и 6 - только при давлении воды во внешней трубе (аналоговый 13) не ниже 30,
        /// режимы 0, 1, 7 и 13 - всегда; каждый интервал обрезается по своему циклу.
        /// </summary>
        public static List<SZOWork> GetSZOWorks(DateTime begin, DateTime end, ushort numVDP)
        {
            STPClient client = new STPClient();
            var works = new List<SZOWork>();
            var techCyc = client.GetTechCycle(begin, end, numVDP);
            if (techCyc.Count == 0)
                return works;

            var datas = client.GetAnalogDiscret(begin, end, numVDP);
            int[] wcondition = new int[] { 12, 16, 6 };
            int[] econdition = new int[] { 0, 1, 7, 13 };
            foreach (var item in techCyc)
            {
                if (!wcondition.Contains((int)item.index) && !econdition.Contains((int)item.index))
                    continue;
                if (wcondition.Contains((int)item.index) && !datas.an[13].Any(l => l.Item1 >= item.start && l.Item1 <= item.end && l.Item2 >= 30))
                    continue;

                Tuple<DateTime, bool?> prev = new Tuple<DateTime, bool?>(item.start, null);
                foreach (var data in datas.di[22])
                {
                    if (prev.Item1 <= item.end && data.Item1 >= item.start && (prev.Item2 ?? false))
                    {
                        works.Add(new SZOWork()
                        {
                            tc = item,
                            tStart = prev.Item1 > item.start ? prev.Item1 : item.start,
                            tEnd = data.Item1 > item.end ? item.end : data.Item1
                        });
                    }
                    prev = data;
                }
            }
            return works;
        }
    }
}
