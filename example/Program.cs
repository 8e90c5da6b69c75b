/*
 * Configures an alarm server from the command-line arguments, then passes each standard-input line
 * to it as a message until input ends.
 */
using System;

namespace Example
{
	internal class Program
	{
		private static void Main(string[] Args)
		{
			CAlarmServer.CAlarmServer Server = new CAlarmServer.CAlarmServer();
			string Line;

			Server.InitData(Args[3], Args.Length > 4 ? Args[4] : null, Args.Length > 5 ? Args[5] : null, Args[0], Args[1], Args[2]);

			while ((Line = Console.ReadLine()) != null)
			{
				// A limit of 4 fields keeps spaces in the text: "2 1 3 Camera 3 motion" gives
				// three numbers and "Camera 3 motion".
				string[] Fields = Line.Split(new char[] {' '}, 4);

				Server.AddMsg(Fields[3], Convert.ToInt64(Fields[0]), Convert.ToInt64(Fields[1]), Convert.ToInt64(Fields[2]));
			}
		}
	}
}
