// The start: a console program that does the host's part for the plugin. It makes the stand-in host,
// starts the plugin in it, reads one command a line from standard input (see README.md), runs the
// message loop while it waits so that the plugin's timers tick, and shuts the plugin down at the end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using Decal.Adapter.Wrappers;
using VirindiViewService.Controls;

namespace Example
{
	public class Session
	{
		public PluginHost Host = new PluginHost();
		public Sellvage.PluginCore Plugin = new Sellvage.PluginCore();

		public Session()
		{
			Plugin.Start(Host);
		}

		public static void Main()
		{
			Session session = new Session();
			string line;
			while((line = Console.ReadLine()) != null)
			{
				try { session.Run(line); }
				catch(Exception ex) { Console.WriteLine("Error: " + ex.Message); }
			}
			session.Plugin.Stop();
		}

		/// <summary>
		/// Runs one command; a text with spaces is put in double quotes.
		/// </summary>
		public void Run(string line)
		{
			List<string> args = new List<string>();
			foreach(Match m in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
				args.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
			if(args.Count == 0 || args[0].StartsWith("#"))
				return;
			Console.WriteLine("> " + line);
			WorldFilter world = Host.Core.WorldFilter;
			switch(args[0])
			{
				case "object":
					WorldObject wo = new WorldObject(number(args[1]), (ObjectClass)Enum.Parse(typeof(ObjectClass), args[2]), number(args[3]), args[4]);
					foreach(string pair in args.GetRange(5, args.Count - 5))
					{
						string[] keyValue = pair.Split('=');
						LongValueKey key;
						if(Enum.TryParse(keyValue[0], out key))
							wo.SetValue(key, number(keyValue[1]));
						else
							wo.SetValue((DoubleValueKey)Enum.Parse(typeof(DoubleValueKey), keyValue[0]), double.Parse(keyValue[1], CultureInfo.InvariantCulture));
					}
					world.Add(wo);
					break;
				case "character":
					Host.Core.CharacterFilter.Id = number(args[1]);
					Host.Core.CharacterFilter.Server = args[2];
					break;
				case "login":
					Host.Core.CharacterFilter.CompleteLogin();
					break;
				case "vendor":
					world.Approach(number(args[1]), float.Parse(args[2], CultureInfo.InvariantCulture), float.Parse(args[3], CultureInfo.InvariantCulture), number(args[4]));
					break;
				case "closevendor":
					world.CloseVendor();
					break;
				case "click":
					((ViewButton)Host.View[args[1]]).Click();
					break;
				case "check":
					((ViewCheckBox)Host.View[args[1]]).Click();
					break;
				case "slider":
					((ViewSlider)Host.View[args[1]]).Slide(number(args[2]));
					break;
				case "cell":
					// The row is given by its number or by the text in its second column.
					ViewList list = (ViewList)Host.View[args[1]];
					int row = 0;
					if(!int.TryParse(args[2], out row))
						while(!args[2].Equals(list[row][1][0]))
							row++;
					list.Click(row, number(args[3]));
					break;
				case "chat":
					Console.WriteLine(Host.Core.ReceiveChat(args[2], number(args[1])) ? "(hidden)" : "(shown)");
					break;
				case "inventory":
					foreach(WorldObject item in world.GetInventory())
						Console.WriteLine("{0} {1} in {2} slot {3}: {4} x{5}, value {6}", item.Id, item.ObjectClass, item.Container,
							item.Values(LongValueKey.SlotLegacy), item.Name, item.Values(LongValueKey.StackCount, 1), item.Values(LongValueKey.Value));
					break;
				case "wait":
					Wait(number(args[1]));
					break;
				default:
					Console.WriteLine("Unknown command: " + args[0]);
					break;
			}
		}

		/// <summary>
		/// Runs the message loop for the given time, so that the plugin's timers tick.
		/// </summary>
		public void Wait(int milliseconds)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while(watch.ElapsedMilliseconds < milliseconds)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		private static int number(string text)
		{
			return text.StartsWith("0x") ? Convert.ToInt32(text.Substring(2), 16) : int.Parse(text);
		}
	}
}
