using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

using Decal.Adapter.Wrappers;
using VirindiViewService.Controls;
using Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Each test starts the plugin in the stand-in host as the start program does, with the
	/// character 1000 logged in on a server with no saved settings, and drives it by its commands.
	/// </summary>
	public class PluginTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own host and a freshly
		/// started plugin.
		/// </summary>
		Session session = new Session();

		public PluginTests()
		{
			// Object 500 sits in container 0, outside the inventory, and the later "vendor 500"
			// commands open it; the wares that tests add to container 500 become its stock.
			run("character 1000 Test", "object 500 Vendor 0 \"Vendor Joe\"", "slider sldDelay 0");
			// The delete comes after "character" sets the server and before login, so login finds
			// no saved settings. File.Delete does nothing when the file is absent.
			File.Delete(session.Plugin.settingsFile);
			run("login");
		}

		public void Dispose()
		{
			session.Plugin.Stop();
		}

		void run(params string[] lines)
		{
			foreach(string line in lines)
				session.Run(line);
		}

		/// <summary>
		/// The stub world gives null for an id it no longer holds, so null here means the object
		/// was sold or used up.
		/// </summary>
		WorldObject this[int id] { get { return session.Host.Core.WorldFilter[id]; } }
		/// <summary>
		/// The lines are joined with newlines, so EndsWith checks the last line written, or the
		/// last two lines when the expected text contains a newline.
		/// </summary>
		string chat { get { return string.Join("\n", session.Host.Actions.Chat); } }
		ViewList materials { get { return (ViewList)session.Host.View["lstMaterials"]; } }

		/// <summary>
		/// This finds the row whose second column holds the name. It returns the check cells of
		/// columns 2, 4 and 6, in the order of the settings' [partial, full, all]. A name that is
		/// not in the list runs past the end and throws.
		/// </summary>
		bool[] row(string material)
		{
			int i = 0;
			while(!material.Equals(materials[i][1][0]))
				i++;
			return new[] { 2, 4, 6 }.Select(column => (bool)materials[i][column][0]).ToArray();
		}

		void bag(int id, int container, int material, int units, double workmanship, int value)
		{
			// The invariant culture writes 9.5 with a dot, which Run parses back with the same
			// culture.
			run(string.Format(CultureInfo.InvariantCulture, "object {0} Salvage {1} Bag Material={2} UsesRemaining={3} SalvageWorkmanship={4} Value={5}", id, container, material, units, workmanship, value));
		}

		void pyreals(int id, int container, int count)
		{
			// Value equals StackCount, so each pyreal is worth one, and the stack maximum matches
			// the 25,000 stacks that the stub pays out.
			run(string.Format("object {0} Money {1} Pyreal StackCount={2} Value={2} StackMax=25000", id, container, count));
		}

		[Fact]
		public void StartBuildsTheViewAndSaysReadyAtLogin()
		{
			Assert.Equal(72, materials.RowCount);
			Assert.Equal(new[] { true, false, false }, row("Gold"));
			Assert.Equal("T", materials[71][7][0]);
			Assert.EndsWith("All ready.", chat);
			session.Plugin.Stop();
			// The stub only clears host.View when the view is disposed, so null shows that Stop
			// disposed it.
			Assert.Null(session.Host.View);
		}

		[Fact]
		public void MaterialClicksNormaliseTheRowAndSayTheRule()
		{
			// Gold is material 0x3c. It starts with P only; a click on T turns on P and F as well,
			// a later click on F turns off F and T, and a click on P clears the row.
			run("cell lstMaterials Gold 6");
			Assert.Equal(new[] { true, true, true }, row("Gold"));
			Assert.Equal(new[] { true, true, true }, session.Plugin.pluginSettings.materialConfig[0x3c]);
			Assert.EndsWith("Salvaged Gold will be sold as follows: full and partial bags, including work 10 bags.", chat);
			run("cell lstMaterials Gold 4");
			Assert.Equal(new[] { true, false, false }, row("Gold"));
			run("cell lstMaterials Gold 2");
			Assert.Equal(new[] { false, false, false }, session.Plugin.pluginSettings.materialConfig[0x3c]);
			Assert.EndsWith("Salvaged Gold will not be sold.", chat);
		}

		[Fact]
		public void SaveAndLoadAreKeptPerServer()
		{
			run("cell lstMaterials Iron 4", "slider sldDelay 7", "check chkBuyMMDsEarly", "check chkFilterOpenVendor", "click btnSaveSettings");
			// These changes are never saved, and the delay assert shows they reach the settings at
			// once; the load must then undo every one of them.
			run("cell lstMaterials Iron 2", "slider sldDelay 3", "check chkBuyMMDsEarly", "check chkFilterYouObtain");
			Assert.Equal(3, session.Plugin.pluginSettings.delay);
			run("click btnLoadSettings");
			Assert.Equal(new[] { true, true, false }, row("Iron"));
			Assert.Equal(7, ((ViewSlider)session.Host.View["sldDelay"]).Position);
			Assert.True(((ViewCheckBox)session.Host.View["chkBuyMMDsEarly"]).Checked);
			assertOptions(7, true, true, false);

			// Another server has its own file, and a broken one gives defaults and an error log entry.
			run("character 1000 Other");
			File.WriteAllText(session.Plugin.settingsFile, "<broken");
			// The log is cleared first so that the Contains check can only match an entry from
			// this load.
			File.Delete(session.Plugin.errorLogFile);
			run("click btnLoadSettings");
			Assert.Equal(new[] { true, false, false }, row("Iron"));
			assertOptions(0, false, false, false);
			Assert.Contains("InvalidOperationException", File.ReadAllText(session.Plugin.errorLogFile));
			run("character 1000 Test", "click btnLoadSettings");
			assertOptions(7, true, true, false);
		}

		void assertOptions(int delay, bool buyEarly, bool filterVendor, bool filterObtain)
		{
			Sellvage.PluginSettings settings = session.Plugin.pluginSettings;
			Assert.Equal(new object[] { delay, buyEarly, filterVendor, filterObtain },
				new object[] { settings.delay, settings.chkBuyMMDsEarly, settings.chkFilterOpenVendor, settings.chkFilterYouObtain });
		}

		[Fact]
		public void ChatFiltersHideTheirLinesOnlyWhenOn()
		{
			run("vendor 500 1 1.15 100000");
			var lines = new[] {
				Tuple.Create("chkFilterNotSuitable", " The following were not suitable for salvaging: Ring.", 0),
				Tuple.Create("chkFilterYouObtain", "You obtain 9 iron (ws 7.25) using your knowledge of Weapon Tinkering.", 0),
				Tuple.Create("chkFilterOpenVendor", "Vendor Joe tells you, Welcome.", 3) };
			foreach(var line in lines)
			{
				// All filters start off, so each line is shown until its box is checked.
				Assert.False(session.Host.Core.ReceiveChat(line.Item2, line.Item3));
				run("check " + line.Item1);
				Assert.True(session.Host.Core.ReceiveChat(line.Item2, line.Item3));
			}
			// The same vendor greeting in colour 0 stays shown even with its filter on.
			Assert.False(session.Host.Core.ReceiveChat("Vendor Joe tells you, Welcome.", 0));
		}

		[Fact]
		public void SellSellsOnlyTheBagsThatTheRulesAllow()
		{
			run("cell lstMaterials Iron 4", "cell lstMaterials Silver 6", "cell lstMaterials Copper 2");
			// Under Gold's P-only rule, bag 3001 sells, while 3002 (100 units, full) and 3003
			// (workmanship 10) stay.
			bag(3001, 1000, 0x3c, 50, 8, 1000);
			bag(3002, 1000, 0x3c, 100, 8, 1000);
			bag(3003, 1000, 0x3c, 50, 10, 1000);
			bag(3004, 1000, 0x3d, 100, 9.5, 1000);
			bag(3005, 1000, 0x3d, 100, 10, 1000);
			bag(3006, 1000, 0x3f, 100, 10, 1000);
			bag(3007, 1000, 0x3b, 20, 5, 1000);
			bag(3008, 1000, 0x99, 20, 5, 1000);
			run("vendor 500 0.5 1.15 100000", "click btnSell", "wait 1300");
			// Three bags of value 1000 at buy rate 0.5 give a total of 1,500.
			Assert.Contains("Starting to sell 3 bags of salvage, for a total of 1,500.", chat);
			Assert.Equal(new[] { 3002, 3003, 3005, 3007, 3008 }, Enumerable.Range(3001, 8).Where(id => this[id] != null));
		}

		[Fact]
		public void SellMakesRoomInAFullPackAndStopsWhenDone()
		{
			run("object 2000 Container 1000 Pack ItemSlots=10");
			for(int id = 4000; id < 4100; id++)
				run(string.Format("object {0} Misc 1000 Junk", id));
			// Two bags of 10,000 at rate 0.5 pay 10,000, below one 25,000 stack, and the sum
			// checks that it all ends up in the main pack.
			bag(3001, 1000, 0x3c, 50, 8, 10000);
			bag(3002, 1000, 0x3c, 50, 8, 10000);
			run("vendor 500 0.5 1.15 100000", "click btnSell", "wait 2300");
			Assert.Contains("Starting to sell 2 bags of salvage, for a total of 10,000.", chat);
			Assert.EndsWith("Stopped selling.", chat);
			Assert.True(this[3001] == null && this[3002] == null);
			Assert.Equal(10000, session.Host.Core.WorldFilter.GetByContainer(1000).Where(wo => wo.Name == "Pyreal").Sum(wo => wo.Values(LongValueKey.Value)));
		}

		[Fact]
		public void BuyMMDsBuysWhileThePyrealsCoverTheCost()
		{
			// At sell rate 1.15 a note costs 287,500. A balance of 100,000 can't pay for one.
			// 600,000 pays for two and leaves 25,000. Adding 300,000 afterwards starts no new
			// purchase.
			run("object 502 Misc 500 Statue Value=260000", "object 501 TradeNote 500 \"Trade Note (250,000)\" Value=250000 StackCount=1 StackMax=100", "vendor 500 0.5 1.15 100000");
			pyreals(3100, 1000, 100000);
			run("click btnBuyMMD");
			Assert.EndsWith("Either you can't afford a MMD or the open vendor has none for sale.", chat);
			pyreals(3101, 1000, 500000);
			run("click btnBuyMMD", "wait 2300");
			Assert.Equal(2, notes());
			pyreals(3102, 1000, 300000);
			run("wait 700");
			Assert.Equal(2, notes());
		}

		int notes()
		{
			return session.Host.Core.WorldFilter.GetByObjectClass(ObjectClass.TradeNote).Count(wo => wo.Container == 1000);
		}

		[Fact]
		public void StackPyrealsMergesPyrealsAndNotes()
		{
			run("object 2000 Container 1000 Pack ItemSlots=10");
			pyreals(3100, 1000, 10000);
			pyreals(3101, 1000, 5000);
			pyreals(3102, 2000, 3000);
			pyreals(3103, 1000, 25000);
			run("object 3200 TradeNote 1000 \"Trade Note (250,000)\" Value=250000 StackCount=1 StackMax=100");
			run("object 3201 TradeNote 1000 \"Trade Note (250,000)\" Value=250000 StackCount=1 StackMax=100");
			run("click btnStackPyreals", "wait 2800");
			Assert.EndsWith("Done stacking pyreals.", chat);
			// The three partial stacks, 10,000 + 5,000 + 3,000 (the last from the side pack),
			// merge into 18,000, and the full 25,000 stack is left as it is.
			Assert.Equal(new[] { 18000, 25000 }, session.Host.Core.WorldFilter.GetInventory().Where(wo => wo.Name == "Pyreal").Select(wo => wo.Values(LongValueKey.StackCount)).OrderBy(n => n));
			// The two notes merge into one stack of 2, under whichever id survives.
			Assert.Equal(2, this[3200] != null ? this[3200].Values(LongValueKey.StackCount) : this[3201].Values(LongValueKey.StackCount));
		}

		[Fact]
		public void CancelStopsASale()
		{
			bag(3001, 1000, 0x3c, 50, 8, 1000);
			// Cancel comes right after Sell, before any timer has run, so the bag is never sold.
			run("vendor 500 0.5 1.15 100000", "click btnSell", "click btnCancel", "wait 700");
			Assert.EndsWith("Stopped selling.", chat);
			Assert.NotNull(this[3001]);
		}

		[Fact]
		public void SellAndBuyNeedAnOpenVendor()
		{
			bag(3001, 1000, 0x3c, 50, 8, 1000);
			pyreals(3100, 1000, 600000);
			run("click btnSell", "click btnBuyMMD", "wait 700");
			// Both buttons refuse; only the second line carries the plugin's prefix.
			Assert.EndsWith("Please open a vendor first\n[Sellvage] Please open a vendor first", chat);
			Assert.NotNull(this[3001]);
			Assert.Equal(0, notes());
		}
	}
}
