/*
 * A console harness that calls data clients for fixed dates and numbers and prints or saves what
 * comes back. Main runs only test14 and then waits for a key. Each other test method stands alone
 * and is run by changing the call in Main. Most tests create an STPClient and pull tech cycles,
 * analog and discrete series, passports or protect records. They print to the console or write
 * tab-separated text files in the current directory. test7 chains two passes: it filters passports
 * by a text pattern and then by protect id 72. test14 writes per-number files and then a
 * time-sorted total.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

using DataClients;
using Mailing;
using System.Collections.Generic;

namespace Tests
{
    class Program
    {
        /// <summary>
        /// ReadKey keeps the console window open after the selected test finishes.
        /// </summary>
        static void Main(string[] args)
        {
            test14();
            Console.ReadKey();
        }
        /// <summary>
        /// Тестирование dbf файлов
        /// </summary>
        static void test1()
        {
            // On .NET Core, code page 866 is available only after this provider is registered;
            // without it GetEncoding(866) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding enc = Encoding.GetEncoding(866); //cp866 - oem russian codepage

            FileClient fileClient = new FileClient();
            // Fetches the file for 46 days ago with the two numeric arguments 34 and 0. The bytes
            // are printed once as space-separated hex and once decoded as cp866 text.
            var bytes = fileClient.GetFile(DateTime.Now.AddDays(-46), 34, 00);
            Console.WriteLine(BitConverter.ToString(bytes).Replace("-", " "));
            Console.WriteLine(enc.GetString(bytes));
            Console.ReadKey();
        }

        /// <summary>
        /// Тестирование получения технологического цикла
        /// </summary>
        static void test2()
        {
            STPClient client = new STPClient();
            // Each cycle's index is cast to int to look up its name in Names.techCycle, so an
            // index past the end of that table throws.
            var tq = client.GetTechCycle(new DateTime(2020, 7, 1), new DateTime(2020, 7, 10), 16);

            foreach (var item in tq)
                Console.WriteLine(item.start.ToString("yyyy.MM.dd HH:mm:ss") + "\t" + Names.techCycle[(int)item.index]);
        }

        /// <summary>
        /// Тестирование получения аналоговых\дискретных значений
        /// </summary>
        static void test3()
        {
            STPClient client = new STPClient();
            // Covers one whole day up to 23:59:59 for number 37. The discrete groups print first
            // and then the analog groups, each as time and value lines.
            var result = client.GetAnalogDiscret(new DateTime(2020, 7, 14, 0, 0, 0), new DateTime(2020, 7, 14, 23, 59, 59), 37);

            foreach (var pair in result.di)
            {
                Console.WriteLine(Names.discretFull[pair.Key]);
                foreach (var item in pair.Value)
                {
                    Console.WriteLine(item.Item1.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + item.Item2);
                }
            }

            foreach (var pair in result.an)
            {
                Console.WriteLine(Names.analogFull[pair.Key]);
                foreach (var item in pair.Value)
                {
                    Console.WriteLine(item.Item1.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + item.Item2);
                }
            }
            Console.ReadKey();
        }


        /// <summary>
        /// Рябота
        /// </summary>
        static void test4()
        {
            STPClient client = new STPClient();
            DateTime dt1 = new DateTime(2020, 7, 13, 0, 0, 0);
            DateTime dt2 = new DateTime(2020, 7, 13, 23, 59, 59);
            TimeSpan ttotal = new TimeSpan();
            // Same day for numbers 1 through 50. tavg sums the counted time for one number, and
            // ttotal sums tavg over all numbers.
            for (ushort numVDP = 1; numVDP <= 50; numVDP++)
            {
                var techCyc = client.GetTechCycle(dt1, dt2, numVDP);
                var datas = client.GetAnalogDiscret(dt1, dt2, numVDP);
                
                Console.WriteLine("VDP " + numVDP.ToString("D2"));
                TimeSpan tavg = new TimeSpan();
                foreach(var item in techCyc)
                {
                    // Cycles with an index in wcondition also need the analog-13 check below,
                    // cycles in econdition count without it, and all other cycles are skipped.
                    int[] wcondition = new int[] { 12, 16, 6 };
                    int[] econdition = new int[] { 0, 1, 7, 13 };
                    if (!wcondition.Contains((int)item.index) && !econdition.Contains((int)item.index))
                        continue;

                    //Для некоторых режимов необходима дополнительная проверка по подаче воды во внешней трубе.
                    if(wcondition.Contains((int)item.index))
                    {
                        // Keeps analog-13 samples inside the cycle window with a value of at least
                        // 30. If there are none, the cycle contributes nothing.
                        var watPressValid = datas.an[13].Where(l =>
                          l.Item1 >= item.start && l.Item1 <= item.end && (l.Item2 >= 30)
                        
                        ).ToArray();

                        if (watPressValid.Length == 0)
                            continue;
                    }
                    // prev starts at the cycle start with a null state, so the first sample cannot
                    // close a counted interval. After that, each sample closes the interval opened
                    // by the one before it.
                    Tuple<DateTime, bool?> prev = new Tuple<DateTime, bool?>(item.start, null);
                    foreach (var data in datas.di[22])
                    {
                        // An interval from prev to data counts only when prev was true and the
                        // interval overlaps the window, and it is clipped to the window. For
                        // example, with a 10:00–11:00 window, prev true at 09:50 and data at
                        // 10:20, the interval counted is 10:00–10:20, which is 20 minutes.
                        if (prev.Item1 <= item.end && data.Item1 >= item.start && (prev.Item2?? false))
                        {
                            var start = prev.Item1 > item.start ? prev.Item1 : item.start;
                            var finish = data.Item1 > item.end ? item.end : data.Item1;
                            var tv = finish - start;

                            Console.Write(item.start.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t");
                            Console.Write(Names.techCycle[(int)item.index] + "\t");
                            Console.WriteLine(tv.ToString(@"hh\:mm\:ss"));

                            tavg = tavg.Add(tv);
                        }

                        // prev advances on every sample, including samples outside the window, so
                        // the state in force when the window opens is known.
                        prev = data;
                    }
                  
                }
                // Whole hours, so a total of 25 hours prints as 25:00:00.
                Console.WriteLine("Total VDP Time: "+((int)tavg.TotalHours).ToString("D2")+tavg.ToString(@"\:mm\:ss"));
                ttotal = ttotal.Add(tavg);
            }
            // The grand total uses the same whole-hours format as each per-number total.
            Console.WriteLine("Total Time: " + ((int)ttotal.TotalHours).ToString("D2") + ttotal.ToString(@"\:mm\:ss"));

            Console.ReadKey();
        }

        /// <summary>
        /// Тестирование данных по паспорту плавки
        /// </summary>
        static void test5()
        {
            STPClient client = new STPClient();
            Random rand = new Random();
            // Next(10) returns 0 through 9, so the date is today or up to nine days back.
            var dt = DateTime.Now.AddDays(-1 * rand.Next(10));

            Console.WriteLine(dt.ToString());

            var pasportsQueues = client.GetListPasport(dt);

            foreach (var item in pasportsQueues)
                Console.WriteLine(item.pass + "\t" + item.numPasport);
            Console.WriteLine();
            // A date with no passports has none to pick.
            if (pasportsQueues.Length == 0) return;
            // Next(Length) returns an index from 0 to Length-1. The empty check above is needed
            // because Next(0) returns 0, which would index an empty array.
            int num = rand.Next(pasportsQueues.Length);
            Console.WriteLine(pasportsQueues[num].pass + "\t" + pasportsQueues[num].numPasport);
            var pasport = client.GetPasport(pasportsQueues[num].numPasport);
            Console.WriteLine(pasport.ToString());
        }


        /// <summary>
        /// Тестирование данных по паспорту плавки
        /// </summary>
        static void test6()
        {
            STPClient client = new STPClient();
            var dt1 = DateTime.Now.AddDays(-30);
            var dt2 = DateTime.Now.AddDays(-20);

            // The window runs from 30 days ago to 20 days ago for number 37. Ids are printed
            // zero-padded to two digits.
            var data = client.GetIshData(dt1, dt2, 37);
            
            Console.WriteLine(dt1.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + dt2.ToString("yyyy.MM.dd HH:mm:ss.ff"));
            foreach (var item in data)
            {
                Console.WriteLine(item.time.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + item.id.ToString("D2") + "\t" + item.value);
            }
        }

        /// <summary>
        /// Тестирование данных по плавкам - отработки uPLS - 32 (ВДП-37)
        /// </summary>
        static void test7()
        {
            STPClient client = new STPClient();

            var dt_begin = new DateTime(2020, 6, 1);
            var dt_end = new DateTime(2020, 7, 22);
            // result and details are appended together, so index i in one matches index i in the
            // other during the second pass.
            var result = new List<(string pass, string numPasport)>();

            var details = new List<Pasport>();

            // 1: Фильтр по протоколу uPLS
            for (DateTime dt_start = dt_begin; dt_start < dt_end; dt_start = dt_start.AddDays(1))
            {
                // Walks each day from June 1 up to, but not including, July 22. For each passport
                // listed that day, it loads the passport and then the data for that passport's own
                // time range and number.
                var pasports = client.GetListPasport(dt_start);
                foreach (var pasport in pasports)
                {
                    var p = client.GetPasport(pasport.numPasport);
                    var data = client.GetIshData(p.time_start, p.time_end, (ushort)p.numVDP);

                    bool condition = false;

                    foreach (var item in data)
                    {
                        // Only entries with id 0 are tested against the pattern.
                        if (item.id != 0) continue;

                        //Регулярное выражение для строки: 8-CAL-32-031-CALIBR ACU LINEAR READ FROM 0 TO PLS-OF CALIBR ACU
                        Regex regex = new Regex(@"(\w*)-(\w{3})-32-031(\w*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

                        // The unanchored pattern matches any text that contains a hyphen, three
                        // word characters and then -32-031. condition stays true once any entry
                        // has matched.
                        condition = condition || regex.IsMatch(item.value);
                    }

                    if (condition)
                    {
                        result.Add(pasport);
                        details.Add(p);
                        Console.WriteLine(pasport.pass + "\t" + p.time_start.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + p.time_end.ToString("yyyy.MM.dd HH:mm:ss.ff"));

                        foreach (var item in data)
                        {
                            if (item.id != 0) continue;
                            Console.WriteLine(item.time.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + item.value);
                        }
                    }

                }
            }

            Console.WriteLine();

            // The file is opened without append, so each run overwrites result.txt.
            StreamWriter sw = new StreamWriter(Directory.GetCurrentDirectory() + "/result.txt");

            // 2: Фильтр по наличию ошибки:  ВДП #71 Неверный режим АСР (id = 72)
            for (int i = 0; i < result.Count; i++)
            {
                // Second pass: loads protect records for each matched passport's range and number,
                // and keeps only id 72.
                var prot = client.GetProtectData(details[i].time_start, details[i].time_end, (ushort)details[i].numVDP);
                var er72 = new List<Protect>();

                foreach (var item in prot) if (item.id == 72) er72.Add(item);

                if (er72.Count > 0)
                {
                    Console.WriteLine(result[i].pass + "\t" + details[i].time_start.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + details[i].time_end.ToString("yyyy.MM.dd HH:mm:ss.ff"));
                    // File lines carry the same header as the console; the record lines below
                    // leave out the id in the file.
                    sw.WriteLine(result[i].pass + "\t" + details[i].time_start.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + details[i].time_end.ToString("yyyy.MM.dd HH:mm:ss.ff"));
                    foreach (var item in er72)
                    {
                        Console.WriteLine(item.time.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + item.id.ToString("D2") + "\t" + item.value.ToString());
                        sw.WriteLine(item.time.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + item.value.ToString());
                    }
                }
            }

            // Close flushes the buffered lines to result.txt.
            sw.Close();
        }

        /// <summary>
        /// Тестирование данных защит
        /// </summary>
        static void test8()
        {
            STPClient client = new STPClient();
            var dt_begin = new DateTime(2020, 9, 30);
            var dt_end = new DateTime(2020, 10, 3);
            int[] vdps = new int[] { 3, 4, 21, 36 };

            foreach (int vdp in vdps)
            {
                var prot = client.GetProtectData(dt_begin, dt_end, (ushort)vdp);
                // Keeps ids 35, 70 and 71, the same three listed in the legend written to each
                // file.
                prot = prot.FindAll(x =>
                {
                    if (x.id == 35 || x.id == 70 || x.id == 71)
                        return true;
                    return false;
                });

                Console.WriteLine("VDP " + vdp.ToString("D2"));
                foreach (var d in prot)
                {
                    Console.Write(d.id.ToString("D2") + " ");
                    Console.Write(d.time.ToString("yyyy.MM.dd HH:mm:ss.ff"));
                    Console.WriteLine(" " + d.value.ToString("D2"));
                }

                // Each number gets its own file, for example 03.txt for 3, which is overwritten on
                // every run.
                var sw = new StreamWriter(Directory.GetCurrentDirectory() + "/" + vdp.ToString("D2") + ".txt");

                sw.WriteLine("35 - Отсутствует связь с контроллером ГМП");
                sw.WriteLine("70 - Смещение начала архивации");
                sw.WriteLine("71 - Смещение конца архивации");
                sw.WriteLine();
                sw.WriteLine("№ защиты \t Дата возникновения записи \t Состояние");

                foreach (var d in prot)
                {
                    sw.WriteLine(d.id.ToString("D2") + "\t" + d.time.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t" + d.value.ToString("D2"));
                }

                sw.Close();

            }
        }


        /// <summary>
        /// Тестирование STP-server
        /// </summary>
        static void test9()
        {
            STPClient client = new STPClient();
            var dt_begin = new DateTime(2020, 10, 5);
            var dt_end = new DateTime(2020, 10, 7);
            int vdp = 1;

            // Dumps every protect record for number 1 over these two days, with ids padded to
            // three digits.
            var data = client.GetProtectData(dt_begin, dt_end, (ushort)vdp);

            foreach (var d in data)
                Console.WriteLine(d.id.ToString("D3") + "  " + d.time.ToString("yyyy.MM.dd HH:mm:ss.ff") + "  " + d.value.ToString());
        }

        /// <summary>
        /// Тестирование генрации pdf
        /// </summary>
        static void test10()
        {
            // Builds one inner list of three back-to-back works sharing one cycle: -2h to -1.3h,
            // -1.3h to -0.7h and -0.7h to -0.2h. Because DateTime.Now is read for each bound,
            // neighbouring bounds differ by the time between reads.
            List<List<SZOWork>> data = new List<List<SZOWork>>();
            data.Add(new List<SZOWork>());

            TechCycle asz = new TechCycle() { index = TechCycle.Operation.HotTopping, start = DateTime.Now.AddHours(-2), end = DateTime.Now };
            SZOWork szo = new SZOWork() { tc = asz, tStart = DateTime.Now.AddHours(-2), tEnd = DateTime.Now.AddHours(-1.3) };

            data[0].Add(szo);

            szo = new SZOWork() { tc = asz, tStart = DateTime.Now.AddHours(-1.3), tEnd = DateTime.Now.AddHours(-0.7) };

            data[0].Add(szo);

            szo = new SZOWork() { tc = asz, tStart = DateTime.Now.AddHours(-0.7), tEnd = DateTime.Now.AddHours(-0.2) };

            data[0].Add(szo);

            CreatePDF.PDFSZO(data, DateTime.Now);

        }



        /// <summary>
        /// Тестирование алгоритм поиска режимов работы csharp
        /// </summary>
        static void test11()
        {
            //test PDF SZO
            DateTime dt_begin = new DateTime(2020, 11, 17,0,0,0);
            // Ending at 23:59:59.999 covers the whole day.
            DateTime dt_end = new DateTime(2020, 11, 17, 23, 59, 59,999);
            var Datas = new List<List<SZOWork>>();

            // Datas[i] holds the works for number i+1, for numbers 1 through 50.
            for (ushort numVDP = 1; numVDP <= 50; numVDP++)
                Datas.Add(CollectData.GetSZOWorks(dt_begin, dt_end, numVDP));

            CreatePDF.PDFSZO(Datas, dt_begin);
        }


        static void test12()
        {
            STPClient client = new STPClient();
            // Both bounds read DateTime.Now separately, so the range spans only the time between
            // the two reads.
            var data = client.GetAnalogDiscret(DateTime.Now, DateTime.Now, 50);

            foreach (var id_pair in data.an)
            {
                // Analog key 13 is left out of the dump.
                if (id_pair.Key == 13) continue;

                // The file is reopened in append mode for each key, so keys and reruns pile up in
                // test50.txt.
                using (StreamWriter sw = new StreamWriter(Directory.GetCurrentDirectory() + "/test50.txt", true))
                {
                    sw.WriteLine(id_pair.Key.ToString());
                    foreach (var item in id_pair.Value)
                    {
                        // Null values are written as the text NULL.
                        var val = item.Item2 != null ? item.Item2.Value.ToString() : "NULL";
                        sw.WriteLine(item.Item1.ToString("yyyy-MM-dd HH:mm:ss.f") + "\t" + val);
                    }
                }

            }
        }

        static void test13()
        {
            DateTime tStart = new DateTime(2021, 3, 3);
            DateTime tEnd = new DateTime(2021, 3, 4);
            var STP = new STPClient();
            // Prints only id 68 records for number 32 across March 3–4.
            var protects = STP.GetProtectData(tStart, tEnd, 32);
            foreach (var item in protects)
            {
                if (item.id == 68)
                    Console.WriteLine(item.time.ToString("yyyy-MM-dd HH:mm:ss.f") + "\t" + item.id.ToString("D3") + "\t" + item.value.ToString("D2"));
            }
        }


        /// <summary>
        /// Отсутствует связь с контроллером ГМП.
        /// </summary>
        static void test14()
        {
            // Gathers every kept record together with its number for the combined, time-sorted
            // total.
            var protects = new List<(ushort vdp, Protect protect)>();

            DateTime dt1 = new DateTime(2021, 5, 10);
            DateTime dt2 = new DateTime(2021, 5, 25);
            var client = new STPClient();

            ushort[] vdps = new ushort[] { 3, 4, 5, 6, 8, 10, 17, 18, 33, 39, 40, 43, 44 };

            foreach (ushort numVdp in vdps)
            {
                Console.WriteLine("Get: vdp="+numVdp.ToString("D2"));
                var prot = client.GetProtectData(dt1, dt2, numVdp);
                Console.WriteLine("Write: vdp="+numVdp.ToString("D2"));
                foreach (var p in prot)
                {
                    // Only ids 35 and 105 are kept. Id 35 gets the first label, and every other
                    // kept id, which can only be 105, gets the second.
                    if (p.id != 35 && p.id != 105) continue;

                    protects.Add((numVdp, p));

                    string message = p.id == 35 ? "Отс. связь ГМП" : "Отс. связь AB ";

                    // Reopened in append mode for each record, so every NN.txt file grows across
                    // runs.
                    using (StreamWriter sw = new StreamWriter(Directory.GetCurrentDirectory() + "/" + numVdp.ToString("D2") + ".txt", true))
                    {
                        sw.WriteLine(p.time.ToString("yyyy-MM-dd HH:mm:ss.f") + "\t" + p.id.ToString("D3") + "\t" + message + "\t" + p.value.ToString("D2"));
                    }
                }

                Console.WriteLine("End: vdp=" + numVdp.ToString("D2"));
            }


            using (StreamWriter sw = new StreamWriter(Directory.GetCurrentDirectory() + "/total.txt", true))
            {
                // Sorts by record time only. List.Sort is not stable, so records with equal times
                // may swap order.
                protects.Sort((x, y) =>
                {
                    int res = DateTime.Compare(x.protect.time, y.protect.time);
                    //-1: x<y. 0:x==y. 1:x>y
                    if (res < 0) return -1;
                    else if (res > 0) return 1;
                    else return 0;
                });

                for (int i = 0; i < protects.Count; i++)
                {
                    var data = protects[i];

                    string message = data.protect.id == 35 ? "Отс. связь ГМП" : "Отс. связь AB ";

                    // Each line ends with the number it came from, for example "<- vdp03".
                    sw.WriteLine(data.protect.time.ToString("yyyy-MM-dd HH:mm:ss.f") + "\t" + data.protect.id.ToString("D3") + "\t" + message + "\t" + data.protect.value.ToString("D2")+"\t<- vdp"+data.vdp.ToString("D2"));
                }
            }
            Console.WriteLine("End");
        }


    }
}
