/*
 * Asks an exam server about a device MAC within an exam and returns the response body as a stream.
 * Failed requests and error statuses give an empty stream instead of null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

namespace SymeTo
{
	public class ExamNetworkUtil
	{
		public static string ExamUploadAddress = "http://exam.example/test/school/exam/report";
		public static string ExamCheckMacAddress = "http://exam.example/test/school/mac?mac=";

		public async static Task<Stream> RequestMacInfoAsync(UInt64 mac, string examid)
		{
			string macStr = null;
			try
			{
				// Formats as 12 lowercase hex digits, then inserts dashes: 0x1A2B3C4D5E6F becomes
				// 1a-2b-3c-4d-5e-6f.
				macStr = mac.ToString("x12");
				macStr = macStr.Insert(2, "-");
				macStr = macStr.Insert(5, "-");
				macStr = macStr.Insert(8, "-");
				macStr = macStr.Insert(11, "-");
				macStr = macStr.Insert(14, "-");
			}
			catch (FormatException e)
			{
				Console.WriteLine(e.Message);
			}

			try
			{
				var url = ExamCheckMacAddress + macStr + "&examId=" + examid;

				using (var httpClient = new HttpClient())
				{
					var responseMessage = await httpClient.GetAsync(url);
					if (responseMessage.IsSuccessStatusCode == false)
					{
						// Non-success statuses also return an empty stream.
						return new MemoryStream();
					}
					return await responseMessage.Content.ReadAsStreamAsync();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return new MemoryStream();
			}
		}
	}
}
