/*
 * Sells salvage bags from the character's inventory to the open vendor in paced batches, and frees
 * pack space between batches by merging pyreal and trade-note stacks, moving items into side packs
 * or buying a trade note. The buttons start one of three timer-driven jobs: selling, buying trade
 * notes or stacking. Each job first cancels the others through cancelAll, and each tick does one
 * step and then waits for the game. Per-material sell choices, the delay and the chat filters are
 * kept in PluginSettings, loaded after login from a per-server XML file and mirrored in the view's
 * controls. A chat hook hides selected salvaging and vendor messages.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;

using VirindiViewService;
using VirindiViewService.Controls;

using Decal.Adapter;
using Decal.Adapter.Wrappers;

using Ash = MyClasses.MetaViewWrappers;
using MyClasses.MetaViewWrappers;

namespace Sellvage
{
	/// <summary>
	/// Holds the plugin's whole state. pluginSettings stays null until LoginComplete loads it, so
	/// every UI handler checks for null before writing to it.
	/// </summary>
	public class PluginCore : PluginBase
	{
		/// <summary>
		/// Null until loadSettings runs on LoginComplete; replaced each time the settings are
		/// reloaded.
		/// </summary>
		public PluginSettings pluginSettings;
		/// <summary>
		/// Filled on first use by getMaterials and never changed afterwards.
		/// </summary>
		private SortedDictionary<string,MaterialInfo> materials;
		/// <summary>
		/// Reverse of materials (material id to name), built on first use by getMaterialName.
		/// </summary>
		private Dictionary<int,string> materialNames;
		/// <summary>
		/// Guids of the salvage bags still queued for sale. It carries state between sell ticks and
		/// is created on the first call to startSelling.
		/// </summary>
		private List<int> itemsToSell;

		int MessageColor = 4;
		/// <summary>
		/// Multiplier applied to a trade note's face value to get its price at the vendor.
		/// </summary>
		static double TRADENOTEPENALTY = 1.15;
		/// <summary>
		/// Face value of the trade note this plugin buys and stacks. itemIsMMD also uses it to
		/// build the expected item name.
		/// </summary>
		static int MMDVALUE = 250000;

		static int SALVAGEBAG_UNUSED   = 0x26C0;
		static int SALVAGEBAG_ARMOR    = 0x26C3;
		static int SALVAGEBAG_GEARCRAFT= 0x26C6;
		static int SALVAGEBAG_ITEM     = 0x26C1;
		static int SALVAGEBAG_MAGICITEM= 0x26BE;
		static int SALVAGEBAG_SPECIAL  = 0x26BF;
		static int SALVAGEBAG_WEAPON   = 0x26C4;

		/// <summary>
		/// Keys under which TimerManager holds each job's timer; start and stop calls must use the
		/// same key.
		/// </summary>
		static string SELLTIMER = "sellTimer";
		static string MMDTIMER = "mmdTimer";
		static string STACKTIMER = "stackTimer";
		TimerManager tm;

		VendorCache vc;

		private void loadSettings()
		{ 
			pluginSettings = PluginSettings.load(settingsFile, errorLogFile); 
			initSettings();
		}
		private void saveSettings() { pluginSettings.save(settingsFile, errorLogFile); }

		/// <summary>
		/// The slider maps to a tick interval in steps of 200 ms; for example a delay of 5 gives
		/// 500 + 1000 = 1500 ms.
		/// </summary>
		private int timerDelay { get {return 500 + pluginSettings.delay * 200;} } // 0 = 500; 10 = 2500

		/// <summary>
		/// Copies the loaded settings into the material list and the other controls. It reads
		/// lstMaterialsRowsByName, so populateLstMaterials must have run first. A material with no
		/// saved entry gets the default {partial on, full off, all off}, and that default is also
		/// stored in the settings. A shorter saved array reads its missing flags as false.
		/// </summary>
		private void initSettings()
		{
			SortedDictionary<string, MaterialInfo> materials = getMaterials();

			bool[] confSelected;
			foreach(KeyValuePair<string,int> item in lstMaterialsRowsByName)
			{
				int material = materials[item.Key].Material;
				if(!pluginSettings.materialConfig.ContainsKey(material))
					pluginSettings.materialConfig.Add(material, new bool[3]{true, false, false});
				confSelected = pluginSettings.materialConfig[material];

				lstMaterials[item.Value][COLUMN_PARTIAL][0] = confSelected.Length > 0 && confSelected[0];
				lstMaterials[item.Value][COLUMN_FULL][0]    = confSelected.Length > 1 && confSelected[1];
				lstMaterials[item.Value][COLUMN_ALL][0]     = confSelected.Length > 2 && confSelected[2];
			}

			sldDelay.Position = pluginSettings.delay;
			chkBuyMMDsEarly.Checked = pluginSettings.chkBuyMMDsEarly;
			chkFilterNotSuitable.Checked = pluginSettings.chkFilterNotSuitable;
			chkFilterOpenVendor.Checked = pluginSettings.chkFilterOpenVendor;
			chkFilterYouObtain.Checked = pluginSettings.chkFilterYouObtain;
		}

		/// <summary>
		/// Used as the guard before a job starts. It reports to chat when no vendor is open, so
		/// callers need not print their own message for that case.
		/// </summary>
		private bool isVendorOpen()
		{
			if(Host.Actions.VendorId == 0)
			{
				WriteToChat("Please open a vendor first");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Counts every item held directly by the character that is not a pack, focus or equipped
		/// piece, and subtracts that count from 102.
		/// </summary>
		private int countFreeSlotsInMainPack()
		{
			int freeSlots = 102; // all slots, except the two at which our pack and the trinket pouch are equipped.
			foreach(WorldObject wo in Core.WorldFilter.GetInventory())
			{
				if(itemIsInMainPack(wo))
					freeSlots--;
			}
			return freeSlots;
		}

		/// <summary>
		/// True for items held directly by the character or inside a pack the character holds; only
		/// one level of nesting is checked.
		/// </summary>
		private bool itemIsInInventory(WorldObject wo)
		{
			return wo != null && (wo.Container == Core.CharacterFilter.Id || Core.WorldFilter[wo.Container] != null && Core.WorldFilter[wo.Container].Container == Core.CharacterFilter.Id);
		}

		/// <summary>
		/// True only for loose items directly in the character's own pack; side packs, foci and
		/// equipped items are left out, so these match the slots counted by
		/// countFreeSlotsInMainPack.
		/// </summary>
		private bool itemIsInMainPack(WorldObject wo)
		{
			return wo != null && wo.Container == Core.CharacterFilter.Id && wo.ObjectClass != ObjectClass.Container && wo.ObjectClass != ObjectClass.Foci && wo.Values(LongValueKey.EquippedSlots, 0) == 0;
		}

		private bool itemIsPyreal(WorldObject wo)
		{
			return wo != null && wo.ObjectClass == ObjectClass.Money && "Pyreal".Equals(wo.Name);
		}

		private bool itemIsMMD(WorldObject wo)
		{
			// Matches by the formatted name: with MMDVALUE 250000 and a comma as the group
			// separator the expected name is "Trade Note (250,000)".
			return wo != null && wo.ObjectClass == ObjectClass.TradeNote && string.Format("Trade Note ({0:0,0})", MMDVALUE).Equals(wo.Name);
		}

		/// <summary>
		/// Sale proceeds are capped at 25000 per free main-pack slot; for example 4 free slots
		/// allow 100000.
		/// </summary>
		private int calculatePyrealsCharCanTake()
		{
			return countFreeSlotsInMainPack() * 25000;
		}

		/// <summary>
		/// Used only for the chat summary. Each item's value is multiplied by the vendor's buy rate
		/// and truncated on its own before adding. A vendor id of 0 gives a rate of 0, so the total
		/// is 0.
		/// </summary>
		private int calculateTotalValue(List<int> guids, int vendorId)
		{
			float buyRate = vendorId == 0 ? 0.0f : vc.getVendorBuyRate(vendorId);

			int total = 0;
			foreach(int guid in guids)
			{
				if(Core.WorldFilter[guid] != null)
					total += (int)(buyRate * Core.WorldFilter[guid].Values(LongValueKey.Value, 0));
			}
			return total;
		}

		/// <summary>
		/// Rebuilds the sell queue from scratch: every salvage object the world filter knows, kept
		/// only if it is in the inventory, its settings allow the sale and its guid is not already
		/// queued.
		/// </summary>
		private void fillItemsToSell()
		{
			itemsToSell.Clear();
			foreach(WorldObject wo in Core.WorldFilter.GetByObjectClass(ObjectClass.Salvage))
			{
				if(itemIsInInventory(wo) && pluginSettings.sellItem(wo) && !itemsToSell.Contains(wo.Id))
					itemsToSell.Add(wo.Id);
			}
		}

		/// <summary>
		/// Chooses the next batch from the queue in queue order so the proceeds fit the pack.
		/// Example: with a cap of 250000 and bags worth 100000, 120000 and 40000, the first two
		/// (220000) are taken and the third is skipped because 260000 is not below the cap. Skipped
		/// bags stay queued for a later tick. A bag worth more than the vendor's maximum is never
		/// chosen.
		/// </summary>
		private List<int> getActualItemsToSell()
		{
			int totalSellValue = 0;
			int maxSellValue = calculatePyrealsCharCanTake();
			List<int> actualItemsToSell = new List<int>();
			List<int> rejects = new List<int>();

			foreach(int guid in itemsToSell)
			{
				WorldObject salvageBag = Core.WorldFilter[guid];

				// if the bag still exists and is not worn and is still actually present, then maybe we'll sell it...
				if(itemIsInInventory(salvageBag) && salvageBag.ObjectClass.Equals(ObjectClass.Salvage))
				{					
					// The cap test compares raw item values, not the vendor's buy-rate price.
					int value = salvageBag.Values(LongValueKey.Value, 0);
					// add the value to our cumulative value and if we still have free pyreals, add the item to what we'll be selling.
					if(totalSellValue + value < maxSellValue && 
						!actualItemsToSell.Contains(guid) && value <= vc.getVendorMaxValue(Host.Actions.VendorId)
					)
					{
						actualItemsToSell.Add(guid);
						totalSellValue += value;
					}
				}
				else
					rejects.Add(guid); // the item does not exist or is worn.
			}

			// Gone or moved items are dropped after the loop, because the queue cannot be changed
			// while it is being enumerated.
			foreach(int reject in rejects)
				itemsToSell.Remove(reject);

			return actualItemsToSell;
		}

		/// <summary>
		/// Looks only at items held directly by the character; getAllPyreals also includes side
		/// packs.
		/// </summary>
		private List<int> getPyrealsInMainPack()
		{
			var pyreals = new List<int>();
			foreach(WorldObject wo in Core.WorldFilter.GetByContainer(Core.CharacterFilter.Id))
			{
				if(itemIsPyreal(wo))
					pyreals.Add(wo.Id);
			}
			return pyreals;
		}

		private List<int> getMMDsInMainPack()
		{
			var MMDs = new List<int>();
			foreach(WorldObject wo in Core.WorldFilter.GetByContainer(Core.CharacterFilter.Id))
			{
				if(itemIsMMD(wo))
					MMDs.Add(wo.Id);
			}
			return MMDs;
		}

		private List<int> getAllPyreals()
		{
			var pyreals = new List<int>();
			foreach(WorldObject wo in Core.WorldFilter.GetInventory())
			{
				if(itemIsPyreal(wo))
					pyreals.Add(wo.Id);
			}
			return pyreals;
		}

		/// <summary>
		/// The sell list is cleared before adding, so items from an earlier batch are not sold
		/// again. Nothing happens when no vendor is open.
		/// </summary>
		private void sellItems(List<int> guids)
		{
			if(Host.Actions.VendorId != 0)
			{
				Host.Actions.VendorClearSellList();
				foreach(int id in guids)
					Host.Actions.VendorAddSellList(id);
				Host.Actions.VendorSellAll();
			}
		}


		/// <summary>
		/// Cram stuff into a 1 slot container, to make room for selling.
		/// </summary>
		/// <returns>True if we could cram.</returns>
		private bool cramOneOf(List<int> guids)
		{
			// The first inventory pack whose slot count is above its current item count becomes
			// the target.
			int onePack = 0;
			int onePackSlots = 0;
			foreach(WorldObject wo in Core.WorldFilter.GetInventory())
			{
				if(wo.ObjectClass == ObjectClass.Container)
				{
					onePackSlots = wo.Values(LongValueKey.ItemSlots, 0);
					if(onePackSlots > 0 && onePackSlots > Core.WorldFilter.GetByContainer(wo.Id).Count)
					{
						onePack = wo.Id;
						break;
					}
				}
			}

			if(onePack != 0)
			{
				// Only the first guid that is still a loose main-pack item is moved, so each call
				// frees at most one slot and the tick waits for the move.
				foreach(int guid in guids)
				{
					if(itemIsInMainPack(Core.WorldFilter[guid]))
					{
						Host.Actions.SelectItem(guid);
						// The pack's slot count is passed as the target slot.
						Host.Actions.MoveItem(guid, onePack, onePackSlots, true);
						return true;
					}
				}
			}
			return false;
		}


		// Takes up to two items from first parameter and moves them together, in such a way that the stack in the main pack will not exceed 100 and just one slot is used.
		// Returns true if a two stacks have been put together and this method must be called again. Returns false when there are no stacks to put together.
		private bool stackInMainPack(List<int> guids)
		{
			// targetStackSlot starts at 103 and SlotLegacy defaults to 103, so a stack without a
			// slot value can never be picked as the target.
			WorldObject targetStack = null;
			int targetStackSize = 0;
			int targetStackSlot = 103;
			int maxStackSize = 1;
			foreach(int guid in guids)
			{
				WorldObject stack = Core.WorldFilter[guid];
				// The stack limit is read from each stack until one reports more than 1, and after
				// that it is kept.
				maxStackSize = maxStackSize > 1 ? maxStackSize : stack.Values(LongValueKey.StackMax, 0);
				int currentStackSize = stack.Values(LongValueKey.StackCount, 0);
				int currentStackSlot = stack.Values(LongValueKey.SlotLegacy, 103);
				// A stack becomes the target only if it is not full, is larger than the current
				// target and sits in an earlier slot. Example: stacks of size 30 in slot 5 and 60
				// in slot 2 are seen in that order; the first becomes the target, and the second
				// replaces it because 60 > 30 and 2 < 5.
				if(currentStackSize < maxStackSize && targetStackSize < currentStackSize && currentStackSlot < targetStackSlot)
				{
					targetStackSize = currentStackSize;
					targetStackSlot = currentStackSlot;
					targetStack = stack;
				}
			}

			if(targetStack != null)
			{
				// The target can take this many more; for example with a limit of 100 and a target
				// of 60, at most 40 are moved.
				int moveCount = maxStackSize - targetStackSize;
				foreach(int guid in guids)
				{
					/*
					 * If the object on the cursor is stacked and the object we are trying to stack on is stacked full, 
					 * the stackable object will wind up back where it started. Not in inventory, but the where the source stack was.
					 * If you needed to put it in the paperdoll you will have to place it there afterwards.
					 * If you were stacking your want to stack kits onto a kits container ( in main pack), you will have to move it a slot afterwards.
					 */
					if(guid != targetStack.Id)
					{
						WorldObject moveStack = Core.WorldFilter[guid];
						int moveStackSize = moveStack.Values(LongValueKey.StackCount, 0);
						if(moveStackSize < maxStackSize)
						{
							// The move goes to the target's slot in the target's container. Only
							// one partial stack is moved per call, and the true return makes the
							// timer call again on a later tick.
							stackItemTo(guid, moveStackSize > moveCount ? moveCount : moveStackSize, targetStack.Values(LongValueKey.SlotLegacy, 0), targetStack.Container);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The stack count is set after the item is selected and before the move, so only that many
		/// units are moved.
		/// </summary>
		private void stackItemTo(int guid, int count, int slot, int container)
		{
			Host.Actions.SelectItem(guid);
			Host.Actions.SelectedStackCount = count;
			Host.Actions.MoveItem(guid, container, slot, true);
		}

		/// <summary>
		/// Convenience overload for callers that need only the yes/no answer.
		/// </summary>
		private bool canAffordMMD()
		{
			int guid;
			long value, faceValue; int pyreals;
			return canAffordMMD(out guid, out value, out faceValue, out pyreals);
		}

		/// <summary>
		/// Adds up the Value of every pyreal pile in the whole inventory and uses that total as the
		/// price ceiling. Example: 300000 pyreals can buy a 250000 note costing 287500.
		/// </summary>
		private bool canAffordMMD(out int guid, out long value, out long faceValue, out int pyreals)
		{
			pyreals = 0;
			foreach(WorldObject wo in Core.WorldFilter.GetInventory())
			{
				if(itemIsPyreal(wo))
					pyreals = pyreals + wo.Values(LongValueKey.Value);
			}

			calculateTradeNoteCost(MMDVALUE, pyreals, out guid, out value, out faceValue);

			return guid != 0 && !(pyreals < value);
		}
		/// <summary>
		/// Sets all three out values on every path, as C# requires. When no vendor is open, its
		/// data is not cached, or no note matches, guid and value are 0.
		/// </summary>
		private void calculateTradeNoteCost(int min, int max, out int guid, out long value, out long faceValue)
		{
			guid = 0;
			value = 0;
			if(Host.Actions.VendorId != 0 && vc.getVendorData(Host.Actions.VendorId) != null)
			{
				foreach(KeyValuePair<int,VendorItem> item in vc.getVendorInventory(Host.Actions.VendorId))
				{
					faceValue = item.Value.Values(LongValueKey.Value, 0L);
					// The penalty is the vendor markup on trade notes. Example: a 250000 note
					// costs 287500 pyreals. The first MMD that the vendor sells whose face value is
					// at least min and whose marked up cost fits in max is chosen.
					if(itemIsMMD(Core.WorldFilter[item.Value.Id]) && faceValue >= min && faceValue * TRADENOTEPENALTY <= max)
					{
						guid = item.Value.Id;
						value = (long)(faceValue * TRADENOTEPENALTY);
						return;
					}
				}
			}
			// faceValue may still hold the last item looked at, so it is reset here when no note
			// was chosen.
			faceValue = 0;
		}


		/// <summary>
		/// Buys exactly one note per call. The true return lets sellTimer_tick and mmdTimer_Tick
		/// treat a purchase as progress made for that tick.
		/// </summary>
		private bool buyMMD()
		{
			if(Host.Actions.VendorId != 0)
			{
				int guid = 0;
				long value, mmdValue; int pyreals;
				if(canAffordMMD(out guid, out value, out mmdValue, out pyreals))
				{
					Host.Actions.VendorClearBuyList();
					Host.Actions.VendorAddBuyList(guid, 1);
					Host.Actions.VendorBuyAll();
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Pairs a material id with the icon shown in the list row.
		/// </summary>
		internal class MaterialInfo
		{
			protected int material;
			protected int icon;

			public MaterialInfo(int m, int i)
			{
				material = m;
				// The icon is stored with a fixed mask ORed in; for example 0x26C0 becomes
				// 0x060026C0.
				icon = i | 0x06000000;
			}
			public int Material { get { return material; } }
			public int Icon { get { return icon; } }
		}

		/// <summary>
		/// Built once on first call. SortedDictionary keeps the names in ordinal-sorted order, and
		/// populateLstMaterials uses that order to number the list rows.
		/// </summary>
		private SortedDictionary<string, MaterialInfo> getMaterials()
		{
			if (materials == null)
			{
				materials = new SortedDictionary<string, MaterialInfo>();

				materials.Add("Agate", new MaterialInfo(0xa, SALVAGEBAG_MAGICITEM));
				materials.Add("Alabaster", new MaterialInfo(0x42, SALVAGEBAG_ARMOR));
				materials.Add("Amber", new MaterialInfo(0xb, SALVAGEBAG_GEARCRAFT));
				materials.Add("Amethyst", new MaterialInfo(0xc, SALVAGEBAG_UNUSED));
				materials.Add("Aquamarine", new MaterialInfo(0xd, 0x3616));
				materials.Add("Armoredillo Hide", new MaterialInfo(0x35, SALVAGEBAG_ARMOR));
				materials.Add("Azurite", new MaterialInfo(0xe, SALVAGEBAG_MAGICITEM));
				materials.Add("Black Garnet", new MaterialInfo(0xf, 0x3622));
				materials.Add("Black Opal", new MaterialInfo(0x10, 0x3621));
				materials.Add("Bloodstone", new MaterialInfo(0x11, SALVAGEBAG_MAGICITEM));
				materials.Add("Brass", new MaterialInfo(0x39, 0x66F1)); // brass
				materials.Add("Bronze", new MaterialInfo(0x3a, SALVAGEBAG_ARMOR));
				materials.Add("Carnelian", new MaterialInfo(0x12, SALVAGEBAG_MAGICITEM));
				materials.Add("Ceramic", new MaterialInfo(0x1, SALVAGEBAG_ARMOR));
				materials.Add("Citrine", new MaterialInfo(0x13, SALVAGEBAG_MAGICITEM));
				materials.Add("Copper", new MaterialInfo(0x3b, SALVAGEBAG_ITEM));
				materials.Add("Diamond", new MaterialInfo(0x14, SALVAGEBAG_GEARCRAFT));
				materials.Add("Ebony", new MaterialInfo(0x49, SALVAGEBAG_ITEM));
				materials.Add("Emerald", new MaterialInfo(0x15, 0x3620));
				materials.Add("Fire Opal", new MaterialInfo(0x16, 0x361F));
				materials.Add("Gold", new MaterialInfo(0x3c, SALVAGEBAG_ITEM));
				materials.Add("Granite", new MaterialInfo(0x43, 0x361E));
				materials.Add("Green Garnet", new MaterialInfo(0x17, 0x66F2)); // green garnet
				materials.Add("Green Jade", new MaterialInfo(0x18, SALVAGEBAG_UNUSED));
				materials.Add("Gromnie Hide", new MaterialInfo(0x36, SALVAGEBAG_GEARCRAFT));
				materials.Add("Hematite", new MaterialInfo(0x19, SALVAGEBAG_MAGICITEM));
				materials.Add("Imperial Topaz", new MaterialInfo(0x1a, 0x361D));
				materials.Add("Iron", new MaterialInfo(0x3d, 0x66F3)); // iron
				materials.Add("Ivory", new MaterialInfo(0x33, SALVAGEBAG_SPECIAL));
				materials.Add("Jet", new MaterialInfo(0x1b, 0x361C));
				materials.Add("Lapis Lazuli", new MaterialInfo(0x1c, SALVAGEBAG_MAGICITEM));
				materials.Add("Lavender Jade", new MaterialInfo(0x1d, SALVAGEBAG_MAGICITEM));
				materials.Add("Leather", new MaterialInfo(0x34, SALVAGEBAG_SPECIAL));
				materials.Add("Linen", new MaterialInfo(0x4, SALVAGEBAG_ITEM));
				materials.Add("Mahogany", new MaterialInfo(0x4a, 0x361B));
				materials.Add("Malachite", new MaterialInfo(0x1e, SALVAGEBAG_MAGICITEM));
				materials.Add("Marble", new MaterialInfo(0x44, SALVAGEBAG_ARMOR));
				materials.Add("Moonstone", new MaterialInfo(0x1f, SALVAGEBAG_ITEM));
				materials.Add("Oak", new MaterialInfo(0x4b, SALVAGEBAG_WEAPON));
				materials.Add("Obsidian", new MaterialInfo(0x45, SALVAGEBAG_UNUSED));
				materials.Add("Onyx", new MaterialInfo(0x20, SALVAGEBAG_UNUSED));
				materials.Add("Opal", new MaterialInfo(0x21, SALVAGEBAG_MAGICITEM));
				materials.Add("Peridot", new MaterialInfo(0x22, SALVAGEBAG_ARMOR));
				materials.Add("Pine", new MaterialInfo(0x4c, SALVAGEBAG_ITEM));
				materials.Add("Porcelain", new MaterialInfo(0x2, SALVAGEBAG_ITEM));
				materials.Add("Pyreal", new MaterialInfo(0x3e, SALVAGEBAG_GEARCRAFT));
				materials.Add("Red Garnet", new MaterialInfo(0x23, 0x361A));
				materials.Add("Red Jade", new MaterialInfo(0x24, SALVAGEBAG_MAGICITEM));
				materials.Add("Reed Shark Hide", new MaterialInfo(0x37, SALVAGEBAG_ARMOR));
				materials.Add("Rose Quartz", new MaterialInfo(0x25, SALVAGEBAG_MAGICITEM));
				materials.Add("Ruby", new MaterialInfo(0x26, SALVAGEBAG_GEARCRAFT));
				materials.Add("Sandstone", new MaterialInfo(0x46, SALVAGEBAG_UNUSED));
				materials.Add("Sapphire", new MaterialInfo(0x27, SALVAGEBAG_GEARCRAFT));
				materials.Add("Satin", new MaterialInfo(0x5, SALVAGEBAG_ITEM));
				materials.Add("Serpentine", new MaterialInfo(0x47, SALVAGEBAG_UNUSED));
				materials.Add("Silk", new MaterialInfo(0x6, SALVAGEBAG_SPECIAL));
				materials.Add("Silver", new MaterialInfo(0x3f, SALVAGEBAG_ITEM));
				materials.Add("Smokey Quartz", new MaterialInfo(0x28, SALVAGEBAG_MAGICITEM));
				materials.Add("Steel", new MaterialInfo(0x40, 0x3619));
				materials.Add("Sunstone", new MaterialInfo(0x29, 0x3618));
				materials.Add("Teak", new MaterialInfo(0x4d, SALVAGEBAG_ITEM));
				materials.Add("Tiger Eye", new MaterialInfo(0x2a, SALVAGEBAG_UNUSED));
				materials.Add("Tourmaline", new MaterialInfo(0x2b, SALVAGEBAG_UNUSED));
				materials.Add("Turquoise", new MaterialInfo(0x2c, SALVAGEBAG_UNUSED));
				materials.Add("Velvet", new MaterialInfo(0x7, 0x66F4)); // velvet
				materials.Add("White Jade", new MaterialInfo(0x2d, SALVAGEBAG_UNUSED));
				materials.Add("White Quartz", new MaterialInfo(0x2e, SALVAGEBAG_UNUSED));
				materials.Add("White Sapphire", new MaterialInfo(0x2f, 0x3617));
				materials.Add("Wool", new MaterialInfo(0x8, SALVAGEBAG_ARMOR));
				materials.Add("Yellow Garnet", new MaterialInfo(0x30, SALVAGEBAG_UNUSED));
				materials.Add("Yellow Topaz", new MaterialInfo(0x31, SALVAGEBAG_ARMOR));
				materials.Add("Zircon", new MaterialInfo(0x32, SALVAGEBAG_ARMOR));
			}
			return materials;
		}
		/// <summary>
		/// Unknown ids return an empty string. Building the map would throw if two names shared a
		/// material id.
		/// </summary>
		private string getMaterialName(int material)
		{
			if(materialNames == null)
			{
				materialNames = new Dictionary<int, string>();
				foreach(KeyValuePair<string,MaterialInfo> item in getMaterials())
				{
					materialNames.Add(item.Value.Material, item.Key);
				}
			}

			if(!materialNames.ContainsKey(material))
				return string.Empty;
			return materialNames[material];
		}

		/// <summary>
		/// Only ApproachVendor is hooked, and destroyWorldFilter removes it.
		/// </summary>
		private void initWorldFilter()
		{
			Core.WorldFilter.ApproachVendor += new EventHandler<ApproachVendorEventArgs>(WorldFilter_ApproachVendor);
		}

		private void WorldFilter_AcceptTrade(object sender, AcceptTradeEventArgs e)
		{
		}

		private void WorldFilter_AddTradeItem(object sender, AddTradeItemEventArgs e)
		{
		}

		/// <summary>
		/// Asks the vendor cache for the merchant's inventory as soon as a vendor is approached and
		/// discards the result. The vc check covers events that arrive before Startup has created
		/// the cache.
		/// </summary>
		private void WorldFilter_ApproachVendor(object sender, ApproachVendorEventArgs e)
		{
			if(e.MerchantId != 0 && vc != null)
			{
				vc.getVendorInventory(e.MerchantId);
			}
		}

		private void WorldFilter_ChangeObject(object sender, ChangeObjectEventArgs e)
		{
		}

		private void WorldFilter_CreateObject(object sender, CreateObjectEventArgs e)
		{
		}

		private void WorldFilter_DeclineTrade(object sender, DeclineTradeEventArgs e)
		{
		}

		private void WorldFilter_EndTrade(object sender, EndTradeEventArgs e)
		{
		}

		private void WorldFilter_EnterTrade(object sender, EnterTradeEventArgs e)
		{
		}

		private void WorldFilter_FailToAddTradeItem(object sender, FailToAddTradeItemEventArgs e)
		{
		}

		private void WorldFilter_FailToCompleteTrade(object sender, EventArgs e)
		{
		}

		private void WorldFilter_MoveObject(object sender, MoveObjectEventArgs e)
		{
		}

		private void WorldFilter_ReleaseDone(object sender, EventArgs e)
		{
		}

		private void WorldFilter_ReleaseObject(object sender, ReleaseObjectEventArgs e)
		{
		}

		private void WorldFilter_ResetTrade(object sender, ResetTradeEventArgs e)
		{
		}

		private void destroyWorldFilter()
		{
			// A new delegate for the same method and target compares equal, so this removes the
			// handler added in initWorldFilter.
			Core.WorldFilter.ApproachVendor -= new EventHandler<ApproachVendorEventArgs>(WorldFilter_ApproachVendor);
		}


		/// <summary>
		/// Called by every action button before it starts its own job, so at most one job runs at a
		/// time.
		/// </summary>
		private void cancelAll()
		{
			cancelSelling();
			cancelBuyingMMDs();
			cancelStackingPyreals();
		}

		private void cancelBuyingMMDs()
		{
			tm.stopTimer(MMDTIMER);
		}

		/// <summary>
		/// The queue is cleared first so a sell tick that has already been scheduled finds it empty
		/// and stops.
		/// </summary>
		private void cancelSelling()
		{
			if(itemsToSell != null)
				itemsToSell.Clear();
			stopSellTimer();
		}
		private void cancelStackingPyreals()
		{
			tm.stopTimer(STACKTIMER);
		}

		/// <summary>
		/// When no vendor is open, isVendorOpen has already printed its message, so the second
		/// message is only for an open vendor.
		/// </summary>
		private void startBuyingMMDs()
		{
			bool success = isVendorOpen();
			if(success && canAffordMMD())
			{
				tm.startTimer(MMDTIMER, timerDelay, new EventHandler(mmdTimer_Tick));
			}
			else
			{
				if(success)
				{
					WriteToChat("Either you can't afford a MMD or the open vendor has none for sale.");
				}
			}
		}
		/// <summary>
		/// Buys one note per tick until a purchase is no longer possible, then stops its own timer.
		/// </summary>
		private void mmdTimer_Tick(object sender, EventArgs e)
		{
			if(!buyMMD())
				cancelBuyingMMDs();
		}

		private void startStackingPyreals()
		{
			tm.startTimer(STACKTIMER, timerDelay, new EventHandler(stackTimer_Tick));
		}
		/// <summary>
		/// Each tick merges at most one stack: pyreals across the whole inventory first, then trade
		/// notes in the main pack. The job ends when neither has anything to merge.
		/// </summary>
		private void stackTimer_Tick(object sender, EventArgs e)
		{
			if(!stackInMainPack(getAllPyreals()) && !stackInMainPack(getMMDsInMainPack()))
			{
				cancelStackingPyreals();
				WriteToChat("Done stacking pyreals.");
			}
		}

		/// <summary>
		/// A non-empty queue means a sale is running. It is cancelled and the method called again;
		/// since cancelSelling empties the queue, the second call goes to the else branch and the
		/// recursion is one level deep.
		/// </summary>
		private void startSelling()
		{
			if(itemsToSell == null)
				itemsToSell = new List<int>();
			if(itemsToSell.Count > 0)
			{
				cancelSelling();
				startSelling();
			}
			else
			{
				if(isVendorOpen())
				{
					fillItemsToSell();
					startSellTimer();
				}
			}
		}
		/// <summary>
		/// The total shown uses the vendor's buy rate, not the pack-size cap that limits each
		/// batch.
		/// </summary>
		private void startSellTimer()
		{
			if(itemsToSell.Count > 0)
			{
				WriteToChat(string.Format("Starting to sell {0} bags of salvage, for a total of {1:0,0}.", itemsToSell.Count, calculateTotalValue(itemsToSell, Host.Actions.VendorId)));
				tm.startTimer(SELLTIMER, timerDelay, new EventHandler(sellTimer_tick));
			}
			else
			{
				WriteToChat("Nothing left to sell.");
			}
		}
		private void stopSellTimer()
		{
			// The message is shown only when a timer was actually stopped, which keeps cancelAll
			// quiet when nothing was selling.
			bool wasRunning = tm.stopTimer(SELLTIMER);
			if(wasRunning)
			{
				WriteToChat("Stopped selling.");
			}
		}
		/// <summary>
		/// One batch or one space-making step per tick. Ticks that arrive while the game reports a
		/// busy state are skipped.
		/// </summary>
		private void sellTimer_tick(object sender, EventArgs e)
		{
			if(Host.Actions.VendorId == 0 || itemsToSell.Count == 0) // This should NEVER happen, but we are checking for console errors in game
			{
				cancelSelling();
				return;
			}

			if(Host.Actions.BusyState == 0)
			{
				try
				{
					// With early buying on, a successful purchase uses up the whole tick, so notes
					// are bought before any bag is sold.
					if(pluginSettings.chkBuyMMDsEarly)
						if(buyMMD())
							return;

					List<int> actualItemsToSell = getActualItemsToSell();
					if(actualItemsToSell.Count > 0)
					{
						// After a sale the queue is rebuilt from the inventory, so sold bags leave
						// it and new salvage joins it.
						sellItems(actualItemsToSell);
						fillItemsToSell();
					}
					else
					{
						// The || chain short-circuits, so only the first step that succeeds runs:
						// merge main-pack pyreals, merge notes, move a queued bag into a side
						// pack, move a pyreal pile into a side pack, and finally buy a note. The
						// sale ends only when all of them fail.
						bool couldCram = stackInMainPack(getPyrealsInMainPack())
							|| stackInMainPack(getMMDsInMainPack())
							|| cramOneOf(itemsToSell)
							|| cramOneOf(getPyrealsInMainPack())
							|| buyMMD();

						if(!couldCram)
						{
							WriteToChat("Nothing to cram and can't buy an MMD either.");
							cancelSelling();
						}
					}
				}
				catch(Exception err)
				{
					// Any exception is shown in chat, logged and ends the sale, so a failing tick
					// does not repeat on every interval.
					WriteToChat(err.Message);
					ErrorLogging.LogError(errorLogFile, err);
					cancelSelling();
				}
			}
		}


		private void initChatEvents()
		{
			Core.ChatBoxMessage += new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
		}
		private void Core_CommandLineText(object sender, ChatParserInterceptEventArgs e)
		{
		}
		/// <summary>
		/// Both patterns are anchored at the start. The second matches lines such as "You obtain 12
		/// bags (ws 9.50) using your knowledge of salvaging.".
		/// </summary>
		static Regex NotSuitableRE = new Regex("^ The following were not suitable for salvaging: ");
		static Regex YouObtainRE = new Regex(@"^You obtain \d+ .* \(ws \d+\.\d+\) using your knowledge of .*\.");
		/// <summary>
		/// Setting e.Eat hides the line from chat. Lines another handler already ate, and all lines
		/// before the settings load, are left alone. Salvage text is checked only at color 0;
		/// vendor speech is checked only at color 3 while a vendor is open and its name is known.
		/// </summary>
		private void Core_ChatBoxMessage(object sender, ChatTextInterceptEventArgs e)
		{
			if(!e.Eat && pluginSettings != null)
			{
				if(e.Color == 0)
				{
					if(pluginSettings.chkFilterNotSuitable && NotSuitableRE.IsMatch(e.Text))
					{
						e.Eat = true;
						return;
					}
					if(pluginSettings.chkFilterYouObtain && YouObtainRE.IsMatch(e.Text))
					{
						e.Eat = true;
						return;
					}
				}
				else if(e.Color == 3 && pluginSettings.chkFilterOpenVendor && Host.Actions.VendorId != 0)
				{
					WorldObject vendor = Core.WorldFilter[Host.Actions.VendorId];
					if(vendor != null && e.Text.StartsWith(string.Format("{0} tells you, ", vendor.Name)))
					{
						e.Eat = true;
						return;
					}
					
				}
			}
		}
		private void destroyChatEvents()
		{
			Core.ChatBoxMessage -= new EventHandler<ChatTextInterceptEventArgs>(Core_ChatBoxMessage);
		}

		/// <summary>
		/// Messages are shown before settings load and afterwards only when Debug is on.
		/// </summary>
		public void Debug(string message)
		{
			if(pluginSettings == null || pluginSettings.Debug)
				WriteToChat(message);
		}
		/// <summary>
		/// Before settings load, output goes to target 1. After that it goes to the saved window
		/// index plus one, so index 0 also maps to target 1.
		/// </summary>
		public void WriteToChat(string message)
		{
			if(pluginSettings == null)
				WriteToMainChat(message);
			else
				WriteToChat(message, pluginSettings.outputWindow + 1);
		}

		private void WriteToMainChat(string message)
		{
			WriteToChat(message, 1);
		}
		/// <summary>
		/// Every line gets the "[Sellvage]" prefix. A failure to write is logged rather than
		/// thrown, so chat output never breaks the caller.
		/// </summary>
		private void WriteToChat(string message, int target)
		{
			try
			{
				Host.Actions.AddChatText(string.Format("[{0}] {1}", PLUGIN, message), MessageColor, target);
			} catch (Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}

		static string DIR_SEP = @"\";
		static string PLUGIN = "Sellvage";
		static string FILENAME_ERRORLOG = "errorlog.txt";
		/// <summary>
		/// The folder is built from the user's Personal folder with a backslash separator:
		/// Personal\Decal Plugins\Sellvage.
		/// </summary>
		public string settingsFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal) + DIR_SEP + "Decal Plugins" + DIR_SEP + PLUGIN; } }
		/// <summary>
		/// Depends on the server name, so the path is only meaningful after login; loadSettings is
		/// called from LoginComplete for that reason.
		/// </summary>
		public string settingsFile { get { return settingsFolder + DIR_SEP + Core.CharacterFilter.Server + ".xml"; } }
		public string errorLogFile { get { return settingsFolder + DIR_SEP + FILENAME_ERRORLOG; } }

		/// <summary>
		/// Hooks events, makes sure the settings folder exists, then builds the view and binds its
		/// handlers. The timer manager and vendor cache are created last. Any exception is logged
		/// to the error file rather than passed to the host.
		/// </summary>
		protected override void Startup()
		{
			try
			{
				initCharStats();
				initWorldFilter();
				initChatEvents();

				initPath();
				ViewInit();
				ViewPostInit();

				tm = new TimerManager();
				vc = new VendorCache(Host, Core.WorldFilter);
			}
			catch(Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}

		/// <summary>
		/// Stops all timers first, so no tick runs while the handlers and the view are being torn
		/// down.
		/// </summary>
		protected override void Shutdown()
		{
			try
			{
				tm.Dispose();
				destroyChatEvents();
				destroyCharStats();
				destroyWorldFilter();
				ViewDestroy();
			}
			catch(Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}

		/// <summary>
		/// The fallback log path is used because the normal error log lives inside the folder that
		/// could not be created.
		/// </summary>
		protected void initPath()
		{
			if (!Directory.Exists(settingsFolder))
			{
				try { Directory.CreateDirectory(settingsFolder); }
				catch (Exception ex) { ErrorLogging.LogError(@"c:\Sellvage-errorlog.txt", ex); }
			}
		}

#region Events
		void initCharStats()
		{
			Core.CharacterFilter.LoginComplete += new EventHandler(CharacterFilter_LoginComplete);
		}
		void destroyCharStats()
		{
			Core.CharacterFilter.LoginComplete -= new EventHandler(CharacterFilter_LoginComplete);
		}
		void CharacterFilter_ActionComplete(object sender, EventArgs e)
		{
		}
		void CharacterFilter_SpellCast(object sender, SpellCastEventArgs e)
		{
		}
		void CharacterFilter_ChangeEnchantments(object sender, ChangeEnchantmentsEventArgs e)
		{
		}
		void CharacterFilter_ChangeFellowship(object sender, ChangeFellowshipEventArgs e)
		{
		}
		void CharacterFilter_ChangePlayer(object sender, ChangePlayerEventArgs e)
		{
		}
		void CharacterFilter_ChangePortalMode(object sender, ChangePortalModeEventArgs e)
		{
		}
		void CharacterFilter_ChangeSettings(object sender, SettingsEventArgs e)
		{
		}
		void CharacterFilter_ChangeShortcut(object sender, ChangeShortcutEventArgs e)
		{
		}
		void CharacterFilter_ChangeSpellbar(object sender, ChangeSpellbarEventArgs e)
		{
		}
		void CharacterFilter_ChangeVital(object sender, ChangeVitalEventArgs e)
		{
		}
		void CharacterFilter_ChangeExperience(object sender, ChangeExperienceEventArgs e)
		{
		}
		void CharacterFilter_Death(object sender, DeathEventArgs e)
		{
		}
		void CharacterFilter_Login(object sender, LoginEventArgs e)
		{
		}
		/// <summary>
		/// Settings are loaded here because settingsFile needs the server name. initSettings then
		/// copies them into the view built at Startup.
		/// </summary>
		void CharacterFilter_LoginComplete(object sender, EventArgs e)
		{
			loadSettings();
			WriteToChat("All ready.");
		} // Configuration is complete after this event.
		void CharacterFilter_Logoff(object sender, LogoffEventArgs e)
		{
		}
		void CharacterFilter_SpellbookChange(object sender, SpellbookEventArgs e)
		{
		}
		void CharacterFilter_StatusMessage(object sender, StatusMessageEventArgs e)
		{
		}
#endregion

		#region ViewXML
		/// <summary>
		/// Static, so these controls are shared by every instance of the class; ViewDestroy resets
		/// them to null.
		/// </summary>
		static IView View;
		static IStaticText lblDelay;
		static ISlider sldDelay;
		static IList lstMaterials;
		static IButton btnSaveSettings;
		static IButton btnLoadSettings;
		static IButton btnSell;
		static IButton btnCancel;
		static ICheckBox chkBuyMMDsEarly;
		static IButton btnBuyMMD;
		static IButton btnStackPyreals;
		static ICheckBox chkFilterNotSuitable;
		static ICheckBox chkFilterYouObtain;
		static ICheckBox chkFilterOpenVendor;
		static IStaticText AboutText1;
		static IStaticText UseAtOwnRisk;
		static INotebook nbkMain;

		private void ViewInit()
		{
			// Loads the view layout from an embedded resource. Each name below must match a
			// control name in that XML, or the cast or lookup fails.
			View = Ash.ViewSystemSelector.CreateViewResource(Host, "Sellvage.ViewXML.mainView.xml");

			lblDelay = (IStaticText)View["lblDelay"];
			sldDelay = (ISlider)View["sldDelay"];
			lstMaterials = (IList)View["lstMaterials"];
			btnSaveSettings = (IButton)View["btnSaveSettings"];
			btnLoadSettings = (IButton)View["btnLoadSettings"];
			btnSell = (IButton)View["btnSell"];
			btnCancel = (IButton)View["btnCancel"];
			chkBuyMMDsEarly = (ICheckBox)View["chkBuyMMDsEarly"];
			btnBuyMMD = (IButton)View["btnBuyMMD"];
			btnStackPyreals = (IButton)View["btnStackPyreals"];
			chkFilterNotSuitable = (ICheckBox)View["chkFilterNotSuitable"];
			chkFilterYouObtain = (ICheckBox)View["chkFilterYouObtain"];
			chkFilterOpenVendor = (ICheckBox)View["chkFilterOpenVendor"];
			AboutText1 = (IStaticText)View["AboutText1"];
			UseAtOwnRisk = (IStaticText)View["UseAtOwnRisk"];
			nbkMain = (INotebook)View["nbkMain"];
			
		}
		private void ViewDestroy()
		{
			lblDelay = null;
			sldDelay = null;
			lstMaterials = null;
			btnSaveSettings = null;
			btnLoadSettings = null;
			btnSell = null;
			btnCancel = null;
			chkBuyMMDsEarly = null;
			btnBuyMMD = null;
			btnStackPyreals = null;
			chkFilterNotSuitable = null;
			chkFilterYouObtain = null;
			chkFilterOpenVendor = null;
			AboutText1 = null;
			UseAtOwnRisk = null;
			nbkMain = null;

			View.Dispose();
		}
		/// <summary>
		/// populateLstMaterials runs here, before login, so the rows and lookup maps exist when
		/// initSettings runs.
		/// </summary>
		private void ViewPostInit()
		{
			btnLoadSettings.Hit += new EventHandler(btnLoadSettings_Hit);
			btnSaveSettings.Hit += new EventHandler(btnSaveSettings_Hit);
			btnSell.Hit += new EventHandler(btnSell_Hit);
			btnCancel.Hit += new EventHandler(btnCancel_Hit);
			btnBuyMMD.Hit += new EventHandler(btnBuyMMD_Hit);
			btnStackPyreals.Hit += new EventHandler(btnStackPyreals_Hit);
			chkBuyMMDsEarly.Change_Old += new EventHandler(chkBuyMMDsEarly_Change_Old);
			chkFilterNotSuitable.Change += new EventHandler<MVCheckBoxChangeEventArgs>(chkFilterNotSuitable_Change);
			chkFilterOpenVendor.Change += new EventHandler<MVCheckBoxChangeEventArgs>(chkFilterOpenVendor_Change);
			chkFilterYouObtain.Change += new EventHandler<MVCheckBoxChangeEventArgs>(chkFilterYouObtain_Change);
			lstMaterials.Selected += new EventHandler<MVListSelectEventArgs>(lstMaterials_Selected);
			sldDelay.Change += new EventHandler<MVIndexChangeEventArgs>(sldDelay_Change);

			populateLstMaterials();
		}

		private void chkFilterYouObtain_Change(object sender, MVCheckBoxChangeEventArgs e)
		{
			if(pluginSettings != null)
				pluginSettings.chkFilterYouObtain = chkFilterYouObtain.Checked;
		}
		private void chkFilterOpenVendor_Change(object sender, MVCheckBoxChangeEventArgs e)
		{
			if(pluginSettings != null)
				pluginSettings.chkFilterOpenVendor = chkFilterOpenVendor.Checked;
		}
		private void chkFilterNotSuitable_Change(object sender, MVCheckBoxChangeEventArgs e)
		{
			if(pluginSettings != null)
				pluginSettings.chkFilterNotSuitable = chkFilterNotSuitable.Checked;
		}

		private void btnStackPyreals_Hit(object sender, EventArgs e)
		{
			cancelAll();
			startStackingPyreals();
		}
		private void btnBuyMMD_Hit(object sender, EventArgs e)
		{
			cancelAll();
			startBuyingMMDs();
		}

		private void chkBuyMMDsEarly_Change_Old(object sender, EventArgs e)
		{
			if(pluginSettings != null)
				pluginSettings.chkBuyMMDsEarly = chkBuyMMDsEarly.Checked;
		}

		/// <summary>
		/// Stores only the slider position. The new delay takes effect the next time a timer is
		/// started through timerDelay.
		/// </summary>
		private void sldDelay_Change(object sender, MVIndexChangeEventArgs e)
		{
			if(pluginSettings != null)
				pluginSettings.delay = sldDelay.Position;
		}
		private void btnCancel_Hit(object sender, EventArgs e)
		{
			cancelAll();
		}
		private void btnSell_Hit(object sender, EventArgs e)
		{
			cancelAll();
			startSelling();
		}

		/// <summary>
		/// Only this button writes the settings file; UI changes otherwise live only in memory.
		/// </summary>
		private void btnSaveSettings_Hit(object sender, EventArgs e)
		{
			saveSettings();
		}
		private void btnLoadSettings_Hit(object sender, EventArgs e)
		{
			loadSettings();
		}

		/// <summary>
		/// Checkbox columns of the material list. The next column after each holds its letter
		/// label, column 0 holds the icon and column 1 the name.
		/// </summary>
		static int COLUMN_PARTIAL = 2;
		static int COLUMN_FULL    = 4;
		static int COLUMN_ALL     = 6;
		/// <summary>
		/// Keeps the rule that "all" implies "full" and "full" implies "partial". The clicked
		/// column keeps the value read from the list, and the other two are changed to fit.
		/// </summary>
		private void lstMaterials_Selected(object sender, MVListSelectEventArgs e)
		{
			if(lstMaterialsIdsByRow != null && lstMaterialsIdsByRow.ContainsKey(e.Row))
			{
				bool partial = (bool) lstMaterials[e.Row][COLUMN_PARTIAL][0];
				bool full    = (bool) lstMaterials[e.Row][COLUMN_FULL][0];
				bool all     = (bool) lstMaterials[e.Row][COLUMN_ALL][0];

				if(e.Column == COLUMN_PARTIAL || e.Column == COLUMN_FULL || e.Column == COLUMN_ALL)
				{
					// Example: with all three set, clicking "partial" so it reads false clears
					// "all" (because partial is false) and then "full" (because all is now false
					// and partial is false). Clicking "all" so it reads true sets "full", and then
					// "partial".
					all     = e.Column == COLUMN_ALL ? all                                    : !all || !full    ? false : partial;
					full    = e.Column == COLUMN_FULL ? full    :  all   ? true                 : !full    ? false : partial;
					partial = e.Column == COLUMN_PARTIAL ? partial : all || full ? true : partial;

					// The new flags are saved to the settings before the row is redrawn.
					pluginSettings.configureMaterial(lstMaterialsIdsByRow[e.Row], partial, full, all);

					lstMaterials[e.Row][COLUMN_ALL][0]     = all;
					lstMaterials[e.Row][COLUMN_FULL][0]    = full;
					lstMaterials[e.Row][COLUMN_PARTIAL][0] = partial;
				}

				// The chat message reads the material name from column 1 of the row and describes
				// the sell choice now in effect.
				if(partial)
					WriteToChat(string.Format("Salvaged {0} will be sold as follows: {1}", lstMaterials[e.Row][1][0],
						string.Format("{0} bags, {1} work 10 bags.", full ? "full and partial" : "partial", all ?  "including" : "excluding")));
				else
					WriteToChat(string.Format("Salvaged {0} will not be sold.", lstMaterials[e.Row][1][0]));
			}
		}

		private Dictionary<string, int> lstMaterialsRowsByName; // name to row
		private Dictionary<int,int> lstMaterialsIdsByRow; // row to id

		/// <summary>
		/// Adds one row per material in sorted-name order and records the row in both lookup maps.
		/// It must run only once per view, since Add throws on duplicate names or rows.
		/// </summary>
		private void populateLstMaterials()
		{
			lstMaterialsRowsByName = new Dictionary<string, int>();
			lstMaterialsIdsByRow = new Dictionary<int,int>();

			int row = 0;
			foreach(KeyValuePair<string,MaterialInfo> item in getMaterials())
			{
				lstMaterials.Add();
				// The icon goes in sub-index 1 of column 0; text and checkbox values use sub-index
				// 0.
				lstMaterials[row][0][1] = item.Value.Icon;
				lstMaterials[row][1][0] = item.Key;
				lstMaterials[row][COLUMN_ALL + 1][0] = "T";
				lstMaterials[row][COLUMN_FULL + 1][0] = "F";
				lstMaterials[row][COLUMN_PARTIAL + 1][0] = "P";

				lstMaterialsRowsByName.Add(item.Key, row);
				lstMaterialsIdsByRow.Add(row, item.Value.Material);
				row++;
			}
		}
		#endregion
	}
}
