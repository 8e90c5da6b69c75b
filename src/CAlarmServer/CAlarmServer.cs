/*
 * Queues alarm text messages received through a COM interface and sends each one by running an
 * external gsmsendsms.exe process for every configured phone number. CAlarmServer keeps the
 * configuration and forwards calls to one SendServer, which starts a background thread that
 * empties the queue. SetMsgArray drops a message if the same kind of alarm for the same server
 * (and device) was accepted within Duration seconds. Send sends the queue head to up to three
 * phones and then removes it. InitData must be called before AddMsg.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;

namespace CAlarmServer
{
	internal enum SMS_TYPE
	{
		SMS_SYS_WARN		= 0,
		SMS_SYS_ERROR		= 1,
		SMS_CAMERA_MOTION	= 2,
		SMS_CAMERA_NO_SIGNAL= 3,
		SMS_DI				= 4
	}

	/// <summary>
	/// Duration is a number of seconds stored as text; SetMsgArray parses it on each call. Null
	/// gives 0, and non-numeric text throws.
	/// </summary>
	internal struct SMS_CONFIG
	{
		public string Phone1;
		public string Phone2;
		public string Phone3;
		public string ComPort;
		public string Baudrate;
		public string Duration;		//解决多长时间内不再发同样的短信
	}

	internal struct SMS_MESSAGE
	{
		public SMS_TYPE Type;
		public long		DevNo;
		public long		ServerNo;
		public string	Msg;
	}

	[Guid("FCFAE8B4-42D7-4441-8554-3E0CC9DA563B")]  
	public interface  CAlarmServerInterface 
	{
		/// <summary>
		/// Fixed dispatch IDs let late-bound COM clients call these methods by number.
		/// </summary>
		[DispId(1)]			
		void InitData(string Phone1, string Phone2, string Phone3,string ComPort, string Baudrate, string Duration);
		[DispId(2)]			
		void AddMsg(string Msg, long Type, long ServerNo, long DevNo);
	} 

	[Guid("56961F5E-29CA-4C44-8BFB-E1D137F5B6C4"),
		InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface CAlarmServerEvents
	{
	}
    
	[Guid("B1422615-48BD-4e52-A9E1-4B564B099F31"), 
		ClassInterface(ClassInterfaceType.None), 
		ComSourceInterfaces(typeof(CAlarmServerEvents))]
	public class CAlarmServer : CAlarmServerInterface
	{
		private		SMS_CONFIG			m_SmsData;
		private		SendServer			m_SendObject;
		private		Thread				m_SendThread;

		public CAlarmServer()
		{

		}

		/// <summary>
		/// A second call replaces the configuration on the existing SendServer but keeps its
		/// throttle timestamps. A new thread is started only if the previous one has ended.
		/// </summary>
		public void InitData(string Phone1, string Phone2, string Phone3,string ComPort, string Baudrate, string Duration)
		{
			m_SmsData.Phone1	= Phone1;
			m_SmsData.Phone2	= Phone2;
			m_SmsData.Phone3	= Phone3;
			m_SmsData.ComPort	= ComPort;
			m_SmsData.Baudrate	= Baudrate;
			m_SmsData.Duration	= Duration;

			CreateThread();
		}

		public void AddMsg(string Msg, long Type, long ServerNo, long DevNo)
		{
			SMS_MESSAGE	mdata;
			
			mdata.Msg		= Msg;
			// Type values outside 0–4 are not rejected here; SetMsgArray's default branch drops
			// them.
			mdata.Type		= (SMS_TYPE)Type;
			mdata.ServerNo	= ServerNo;
			mdata.DevNo		= DevNo;
	
			lock (this)
			{
				// m_SendObject is created only by InitData, so calling AddMsg first throws
				// NullReferenceException.
				m_SendObject.SetMsgArray(mdata);
			}
		}

		private void CreateThread()
		{
			if (m_SendObject == null)
			{
				m_SendObject = new SendServer(m_SmsData);
			}
			else
			{
				m_SendObject.SetConfigGsmData(m_SmsData);
			}

			// A thread started while the queue is empty finds no messages and ends at once.
			if ((m_SendThread == null) || (!m_SendThread.IsAlive))
			{
				//启动短信发送线程
				m_SendThread = new Thread(new ThreadStart(m_SendObject.ThreadProcess));
				m_SendThread.Start();
			}
		}
	}

	internal class SendServer
	{
		//短信发送段状态
		private enum SEND_SERVER_STATE
		{
			SEND_SERVER_STOP,
			SEND_SERVER_PLAY
		}

		public const int	MAX_MESSAGE_NUM	= 1000;						//短信消息的最大数目
		
		private SendServer.SEND_SERVER_STATE m_State;					//	发送线程的状态
		private SMS_CONFIG				m_SmsData;						//发送配置表
		/// <summary>
		/// The Synchronized wrapper guards single calls, but count-then-act sequences still lock
		/// SyncRoot.
		/// </summary>
		private ArrayList				m_MsgArray = ArrayList.Synchronized(new ArrayList());	//发送消息队列
	
		//该系列数组用来限制在TIMER内向同一手机发送相同内容的短信
		private int[,]					m_CamMotionDura		= new int[64,64];
		private int[,]					m_CamNosignalDura	= new int[64,64];
		private int[,]					m_DiDura			= new int[64,64];
		private int[]					m_SysWarnDura		= new int[64];
		private int[]					m_SysErrorDura		= new int[64];

		public SendServer(SMS_CONFIG Config)
		{
			m_SmsData = Config;
		}

		public void SetConfigGsmData(SMS_CONFIG Config)
		{
			m_SmsData = Config;
		}

		/// <summary>
		/// Synchronized locks the instance, so a second ThreadProcess started by SetMsgArray waits
		/// until the running one ends.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void ThreadProcess()
		{
			for(;;)
			{
				lock (m_MsgArray.SyncRoot)
				{
					// The count check and the STOP state change happen under SyncRoot, the lock
					// SetMsgArray takes, so a message added during that check still starts a new
					// thread.
					if (QueryMsgCount() <= 0)
					{
						m_State = SendServer.SEND_SERVER_STATE.SEND_SERVER_STOP;
						break;
					}
				}

				Send();

				m_State = SendServer.SEND_SERVER_STATE.SEND_SERVER_PLAY;
			}

			m_State = SendServer.SEND_SERVER_STATE.SEND_SERVER_STOP;
		}

		/// <summary>
		/// 依次发送一条消息给三个手机号码
		/// </summary>
		private void Send() 
		{		
			// Num is read once. If 1000 or more messages are waiting, each phone gets one overflow
			// notice instead of the head, and the whole queue is cleared.
			int Num = QueryMsgCount();

			// 依次发送一条发送消息队列中的第一个短信给三组手机
			for (int i=0; i<3; i++) 
			{
				string Phone = null;

				if (i==0)
				{
					Phone = m_SmsData.Phone1;
				}
				else if (i==1)
				{
					Phone = m_SmsData.Phone2;
				}
				else if (i==2)
				{
					Phone = m_SmsData.Phone3;
				}		

				// Null phones are skipped, but an empty string is still dispatched.
				if ((Num > 0) && (Num < MAX_MESSAGE_NUM) && (Phone != null))
				{
					SMS_MESSAGE	Message	= (SMS_MESSAGE)m_MsgArray[0];
									
					String Parameter = MsgCommand(m_SmsData.ComPort, m_SmsData.Baudrate, Phone, Message.Msg);
					
					Dispatch(Parameter);
				}
				//消息太多，则删除
				else if ((Num >= MAX_MESSAGE_NUM) && (Phone != null))
				{
					Dispatch(MsgCommand(m_SmsData.ComPort, m_SmsData.Baudrate, Phone, "Message too many, will be deleted, please to CMS log query"));
				}
			}
						
			//发送后删除掉该条消息
			if ((Num > 0) && (Num < MAX_MESSAGE_NUM))
			{
				// The head is removed only after all three phones have been tried, so a message is
				// never sent to only some of them.
				m_MsgArray.RemoveAt(0);
			}
			else if (Num >= MAX_MESSAGE_NUM)
			{
				m_MsgArray.Clear();	    
			}
		}

		/// <summary>
		/// 启动外部程序发送短信
		/// </summary>
		/// <param name="Context">命令参数</param>
		private void Dispatch(string Context)
		{
			Process			gsmSendSms	= new Process(); 
			string	FileName;
			
			//得到当前的进程路径，为多线程方式
			FileName = Directory.GetCurrentDirectory() + "\\gsmsendsms.exe";
			// This strips the build output folder so the executable is found in the project
			// directory during development runs.
			FileName = FileName.Replace("\\bin\\Debug","");  
			FileName = FileName.Replace("\\bin\\Release","");  
		
			gsmSendSms.StartInfo.FileName = FileName;
			gsmSendSms.StartInfo.Arguments = Context;


			gsmSendSms.StartInfo.UseShellExecute = false;
			gsmSendSms.StartInfo.RedirectStandardInput = true;
			gsmSendSms.StartInfo.RedirectStandardOutput = true;
			gsmSendSms.StartInfo.RedirectStandardError = true;
			gsmSendSms.StartInfo.CreateNoWindow = true;
			
                        
			gsmSendSms.Start();
			// The call waits at most 10 seconds, so a stuck sender delays the rest of the queue by
			// that much per phone.
			gsmSendSms.WaitForExit(10 * 1000);    
			gsmSendSms.Close();
			gsmSendSms.Dispose();
		}

		public void SetMsgArray(SMS_MESSAGE Msg)
		{
			int	SysTime = System.Environment.TickCount;
			// For example, a Duration of "60" gives 60000 ms. A repeat alarm that arrives within
			// 60000 ticks of the last accepted one is discarded.
			int	TimeOut = Convert.ToInt32(m_SmsData.Duration) * 1000;
			bool	Accepted = false;
			
			switch (Msg.Type)
			{
				case SMS_TYPE.SMS_SYS_WARN:
							// The uint cast keeps the elapsed time correct across a TickCount
							// wrap. ServerNo (and DevNo below) must be 0–63, or the array index
							// throws.
							if ((uint)(SysTime - m_SysWarnDura[Msg.ServerNo]) > TimeOut)
							{
								m_SysWarnDura[Msg.ServerNo] = SysTime;
								Accepted = true;
							}
							break;
				case SMS_TYPE.SMS_SYS_ERROR:
							if ((uint)(SysTime - m_SysErrorDura[Msg.ServerNo]) > TimeOut)
							{
								m_SysErrorDura[Msg.ServerNo] = SysTime;
								Accepted = true;
							}
							break;
				case SMS_TYPE.SMS_CAMERA_MOTION:
							if ((uint)(SysTime - m_CamMotionDura[Msg.ServerNo,Msg.DevNo]) > TimeOut)
							{
								m_CamMotionDura[Msg.ServerNo,Msg.DevNo]   = SysTime;
								Accepted = true;
							}
							break;
				case SMS_TYPE.SMS_CAMERA_NO_SIGNAL:
							if ((uint)(SysTime - m_CamNosignalDura[Msg.ServerNo,Msg.DevNo]) > TimeOut)
							{
								m_CamNosignalDura[Msg.ServerNo,Msg.DevNo] = SysTime;
								Accepted = true;
							}
							break;
				case SMS_TYPE.SMS_DI:
							if ((uint)(SysTime - m_DiDura[Msg.ServerNo,Msg.DevNo]) > TimeOut)
							{
								m_DiDura[Msg.ServerNo,Msg.DevNo] = SysTime;
								Accepted = true;
							}
							break;
				default:
								break;
			}

			if (Accepted == true)
			{
				//把这些发送命令加进消息队列里面,发送队列中的消息的最大数量为MAX_MESSAGE_NUM
				lock (m_MsgArray.SyncRoot)
				{
					m_MsgArray.Add(Msg);
		
					// A new sender thread is started only when the previous one has reported STOP.
					// The state is set to PLAY under the lock so that a second call does not start
					// another one.
					if (m_State == SendServer.SEND_SERVER_STATE.SEND_SERVER_STOP)
					{
						m_State = SendServer.SEND_SERVER_STATE.SEND_SERVER_PLAY;
						new Thread(new ThreadStart(ThreadProcess)).Start();
					}
				}
			}
		}

		//发送队列中的消息的个数
		private int QueryMsgCount()
		{
			return m_MsgArray.Count;
		}

		//发送短信命令
		private string MsgCommand(string ComPort, string Baudrate, string Phone, string Msg)
		{	
			string ParameteStr;

			// The port gets a trailing colon, and the escaped text is wrapped in double quotes to
			// form a single argument.
			ParameteStr	= string.Format("-d {0}: -b {1} {2} \"{3}\"", ComPort, Baudrate, Phone, QuoteArgument(Msg) );	
			
			return ParameteStr;
		}

		//转义引号内的命令参数
		private static string QuoteArgument(string Value)
		{
			if (Value == null)
			{
				return "";
			}

			// Backslashes in front of a quote are doubled and the quote is escaped, so say "hi"
			// becomes say \"hi\".
			string Escaped = Regex.Replace(Value, @"(\\*)""", @"$1$1\""");
			// Trailing backslashes are doubled so they do not escape the closing quote added in
			// MsgCommand. For example, C:\dir\ becomes C:\dir\\.
			return Regex.Replace(Escaped, @"(\\+)$", "$1$1");
		}
	}
}
