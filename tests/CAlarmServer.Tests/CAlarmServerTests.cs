/*
 * Tests the alarm server end to end through the log file written for each sent message. Each log
 * line holds the tab-separated send arguments: port with a colon, baud rate, phone and text. Each
 * test configures a server, adds messages, then polls the log.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CAlarmServer.Tests
{
	public class CAlarmServerTests
	{
		private const string Log = "gsmsendsms.log";

		/// <summary>
		/// xUnit creates a new instance for each test, so every test starts without a log file.
		/// </summary>
		public CAlarmServerTests()
		{
			File.Delete(Log);
		}

		private static string[] Sent(int Count)
		{
			// Polls at most 200 times at 50 ms, about ten seconds, until Count lines exist, then
			// returns whatever is there, so a shortfall fails the assertion instead of hanging.
			for (int Wait = 0; Wait < 200 && (!File.Exists(Log) || File.ReadAllLines(Log).Length < Count); Wait++)
			{
				Thread.Sleep(50);
			}
			return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0];
		}

		[Fact]
		public void SendsAnAlarmToEachConfiguredPhone()
		{
			CAlarmServer Server = new CAlarmServer();

			// The null second phone is skipped, so only 111 and 333 receive the alarm.
			Server.InitData("111", null, "333", "COM1", "9600", "5");
			Server.AddMsg("Camera 3 motion", 2, 1, 3);

			Assert.Equal(new string[] {"-d\tCOM1:\t-b\t9600\t111\tCamera 3 motion", "-d\tCOM1:\t-b\t9600\t333\tCamera 3 motion"}, Sent(2));
		}

		[Fact]
		public void HoldsBackTheSameAlarmInsideDuration()
		{
			CAlarmServer Server = new CAlarmServer();

			Server.InitData("111", null, null, "COM1", "9600", "5");
			// Only the first message of each type 0 to 4 is expected. The repeats, type 5 and the
			// later type 0 with last argument 4 are held back, while type 2 with last argument 4
			// is sent.
			for (int Type = 0; Type <= 4; Type++)
			{
				Server.AddMsg("Type " + Type, Type, 1, 3);
				Server.AddMsg("Type " + Type + " again", Type, 1, 3);
			}
			Server.AddMsg("System warning, other device", 0, 1, 4);
			Server.AddMsg("Unknown type", 5, 1, 3);
			Server.AddMsg("Camera motion, other device", 2, 1, 4);

			string[] Expected = {"Type 0", "Type 1", "Type 2", "Type 3", "Type 4", "Camera motion, other device"};
			Assert.Equal(Array.ConvertAll(Expected, Text => "-d\tCOM1:\t-b\t9600\t111\t" + Text), Sent(Expected.Length));
		}

		[Fact]
		public void SendsQuotesAndATrailingBackslashAsOneArgument()
		{
			CAlarmServer Server = new CAlarmServer();
			// The embedded quotes and trailing backslash must reach the log unchanged.
			string Text = "Input \"door\" at C:\\cms\\";

			Server.InitData("111", null, null, "COM1", "9600", "5");
			Server.AddMsg(Text, 4, 1, 3);

			Assert.Equal(new string[] {"-d\tCOM1:\t-b\t9600\t111\t" + Text}, Sent(1));
		}

		[Fact]
		public void SecondInitDataReplacesPhonesAndPort()
		{
			CAlarmServer Server = new CAlarmServer();

			Server.InitData("111", null, null, "COM1", "9600", "5");
			// The second call replaces the first, so only 444 and 555 on COM3 at 4800 appear.
			Server.InitData("444", "555", null, "COM3", "4800", "5");
			Server.AddMsg("Server 2 error", 1, 2, 0);

			Assert.Equal(new string[] {"-d\tCOM3:\t-b\t4800\t444\tServer 2 error", "-d\tCOM3:\t-b\t4800\t555\tServer 2 error"}, Sent(2));
		}

		[Fact]
		public void SendsANoticeAndEmptiesTheQueueAt1000WaitingMessages()
		{
			CAlarmServer Server = new CAlarmServer();

			Server.InitData("111", null, null, "COM1", "9600", "5");
			for (int No = 0; No < 1010; No++)
			{
				// No / 64 and No % 64 give every message a distinct pair of numbers.
				Server.AddMsg("Camera motion " + No, 2, No / 64, No % 64);
			}
			Sent(1);
			// Lets sending finish before the final read.
			Thread.Sleep(1000);
			string[] Lines = Sent(1);
			string[] Expected = new string[Lines.Length];

			// The lines before the last must be the messages in order, and the last line must be
			// the overflow notice.
			for (int No = 0; No < Lines.Length - 1; No++)
			{
				Expected[No] = "-d\tCOM1:\t-b\t9600\t111\tCamera motion " + No;
			}
			Expected[Lines.Length - 1] = "-d\tCOM1:\t-b\t9600\t111\tMessage too many, will be deleted, please to CMS log query";
			Assert.Equal(Expected, Lines);
		}
	}
}
