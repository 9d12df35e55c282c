/*
 * Holds incoming JSON messages for a configured number of minutes and then rebroadcasts them with
 * a marked UniqueKey. ReceiveData is handed each raw message. It drops messages whose key prefix,
 * or first three dot-separated key parts, appear in a blacklist. It appends the rest to
 * DelayArray, each keyed by its arrival time. SendData is polled repeatedly and pops entries from
 * the front while they are older than now minus iDelayContention minutes. Entries are appended in
 * arrival order, so SendData can stop at the first one that is still too recent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EasySockets;
using Utils;
using Newtonsoft.Json;

namespace Delayer
{
    public class DelayerSender
    {
        /// <summary>
        /// Called from ReceiveData once the day changes. It resets the counter that drives the
        /// every-10000-messages log line.
        /// </summary>
        public void initProcessVariables()
        {
            //Variables clean up  for day end base process
            // Held messages are kept, so those received before midnight are still sent; only the
            // list's spare room is released.
            messageCount = 0;
            lock (DelayArray)
            {
                DelayArray.TrimExcess();
            }
        }
        //Process variables for delayer process
        public DateTime Chronos;
        private bool newDayInit = false;
        private static string messageLog = "";
        /// <summary>
        /// Delay in minutes. With the default "delay" of 20, a message queued at 10:00 is sent by
        /// the first SendData poll after 10:20.
        /// </summary>
        public int iDelayContention = 1;
        /// <summary>
        /// Static, so the count is shared by every DelayerSender instance.
        /// </summary>
        private static long messageCount = 0;
        private bool contained = false;
        private string blacklistPrefix;
        private string blacklistUniqueKey;
        private static DateTime lastSavedDateTime = DateTime.Now;
        private static DateTime startOfDayDateTime = DateTime.Now;
        /// <summary>
        /// Each element is a SortedList with a single entry, mapping arrival time to the
        /// deserialized message. Writers lock the list itself while changing it.
        /// </summary>
        public List<SortedList> DelayArray = new List<SortedList>();

        public DelayerSender(string isContained_, string blacklistPrefix_, string blacklistUniqueKey_, string delay_)
        {
            try
            {
                // Only the exact lowercase string "true" turns on contained mode; "True" or
                // anything else leaves it off.
                contained = isContained_.Equals("true");
                blacklistPrefix = blacklistPrefix_;
                blacklistUniqueKey = blacklistUniqueKey_;
                // A non-numeric delay throws here and is logged by the catch. The blacklists are
                // already assigned, and iDelayContention stays at 1 minute.
                iDelayContention = int.Parse(delay_);
            }
            catch (Exception e)
            {
                messageLog = "Receive: " + "Unexpected exception: " + e.Message + ". " + e.StackTrace;
                LSAdapterLoggerByDate.Instance.log(messageLog, ConsoleColor.Red);
            }
        }

        public bool ReceiveData(string data, System.Net.Sockets.Socket socket)
        {
            try
            {
                DateTime clientDt;
                IDictionary clientData = JsonConvert.DeserializeObject<IDictionary>(data);

                if (clientData.Contains("UniqueKey"))
                {
                    if (clientData["UniqueKey"] != null)
                    {
                        // The prefix is the text before the first dot. For "A.B.C.D.E" the parts
                        // from index 3 on are removed, giving "A.B.C" to check against
                        // blacklistUniqueKey. Keys with three or fewer parts are checked whole.
                        var SUniqueKey = clientData["UniqueKey"].ToString();
                        var SUniqueKeyArr = new List<string>(SUniqueKey.Split('.'));
                        var SPrefix = SUniqueKeyArr[0];
                        // Reconstruct string without time
                        if (SUniqueKeyArr.Count >= 4)
                        {
                            SUniqueKeyArr.RemoveRange(3, SUniqueKeyArr.Count - 3);
                        }
                        var SUniqueKeywoTime = string.Join(".", SUniqueKeyArr.ToArray());

                        // Each blacklist is a comma-separated list, matched per whole entry. With
                        // prefixes "TickReloj,DescartadoBIVA,PP", the prefix "PP" is dropped but "P"
                        // or "Tick" is not.
                        if (!blacklistPrefix.Split(',').Contains(SPrefix) && !blacklistUniqueKey.Split(',').Contains(SUniqueKeywoTime))
                        {
                            clientDt = DateTime.Now;
                            // lastSavedDateTime moves only when a message is queued, so the
                            // day-change check below sees the time of the last accepted message.
                            lastSavedDateTime = clientDt;
                            var AuxSortedClientData = new SortedList();
                            AuxSortedClientData.Add(clientDt, clientData);
                            lock (DelayArray)
                            {
                                DelayArray.Add(AuxSortedClientData);
                            }
                            messageCount++;

                            if (messageCount % 10000 == 0 || (DateTime.Now - clientDt).TotalSeconds > 60)
                            {
                                messageLog = clientData["UniqueKey"] + ", messageCount: " + messageCount.ToString() + ", DelayArray.Count: " + DelayArray.Count.ToString();
                                LSAdapterLoggerByDate.Instance.log(messageLog, ConsoleColor.Green);
                            }
                        }
                    }
                    else
                    {
                        // A message whose UniqueKey is null or missing is not queued; its raw text
                        // is printed in dark red instead.
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        Console.WriteLine(data);
                    }                    
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.DarkRed;
                    Console.WriteLine(data);
                }
                // Control close of day and process variables restart
                if (!startOfDayDateTime.Day.Equals(lastSavedDateTime.Day))
                {
                    startOfDayDateTime = DateTime.Now;

                    // Process Control Variables
                    initProcessVariables();
                }
            }
            catch (Exception e)
            {
                messageLog = "Receive: " + "Unexpected exception: " + e.Message + ". " + e.StackTrace;
                LSAdapterLoggerByDate.Instance.log(messageLog, ConsoleColor.Red);
            }

            // Returns true in every case, including after a logged exception.
            return true;
        }
        
        public void SendData()
        {
            try
            {
                Chronos = DateTime.Now;
                // Chronos is the cutoff. With a delay of 20 and a time of 10:30, any entry stamped
                // before 10:10 is due.
                Chronos = Chronos.AddMinutes(iDelayContention * -1);

                // Data should be sended
                while ((DelayArray.Count > 0) && (DateTime.Compare((DateTime)DelayArray[0].GetKey(0), Chronos) < 0))
                {
                    // The message is read before its entry is removed, and it is sent after the
                    // removal.
                    IDictionary clientData = (IDictionary)DelayArray[0].GetByIndex(0);
                    lock (DelayArray)
                    {
                        DelayArray.RemoveAt(0);
                    }
                    if (contained)
                    {
                        // Marks the message as delayed, so "X.Y" goes out as "DC.X.Y" in contained
                        // mode and "D.X.Y" otherwise.
                        clientData["UniqueKey"] = "DC." + clientData["UniqueKey"].ToString();
                    }
                    else 
                    {
                        clientData["UniqueKey"] = "D." + clientData["UniqueKey"].ToString();
                    }
                    EasySocket.Broadcast(JsonConvert.SerializeObject(clientData), EasySocket.clients);
                }
            }
            catch (Exception e)
            {
                messageLog = "Receive: " + "Unexpected exception: " + e.Message + ". " + e.StackTrace;
                LSAdapterLoggerByDate.Instance.log(messageLog, ConsoleColor.Red);
            }
        }
    }
}
