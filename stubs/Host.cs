// Stand-in for the game client's plug-in host and the game server behind it (namespaces
// Decal.Adapter and Decal.Adapter.Wrappers). It is not the real host: it keeps a small world of
// objects in memory, raises the events that the plugin hooks, and gives the plugin's actions plain
// game effects (selling, buying, moving stacks) so that the plugin's jobs can run here.
using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter.Wrappers;
using MyClasses.MetaViewWrappers;

namespace Decal.Adapter
{
	public abstract class PluginBase
	{
		protected PluginHost Host { get; private set; }
		protected CoreManager Core { get; private set; }

		protected abstract void Startup();
		protected abstract void Shutdown();

		/// <summary>What the host does to load a plugin.</summary>
		public void Start(PluginHost host)
		{
			Host = host;
			Core = host.Core;
			Startup();
		}

		/// <summary>What the host does to unload a plugin.</summary>
		public void Stop()
		{
			Shutdown();
		}
	}

	public class CoreManager
	{
		public CoreManager()
		{
			CharacterFilter = new CharacterFilter();
			WorldFilter = new WorldFilter(CharacterFilter);
		}

		public CharacterFilter CharacterFilter { get; private set; }
		public WorldFilter WorldFilter { get; private set; }
		public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;

		/// <summary>A line that the game writes to chat; true when a plugin hid it.</summary>
		public bool ReceiveChat(string text, int color)
		{
			ChatTextInterceptEventArgs e = new ChatTextInterceptEventArgs(text, color);
			if(ChatBoxMessage != null)
				ChatBoxMessage(this, e);
			return e.Eat;
		}
	}

	public class ChatTextInterceptEventArgs : EventArgs
	{
		public ChatTextInterceptEventArgs(string text, int color)
		{
			Text = text;
			Color = color;
		}

		public string Text { get; private set; }
		public int Color { get; private set; }
		public bool Eat { get; set; }
	}

	public class ChatParserInterceptEventArgs : EventArgs { }
}

namespace Decal.Adapter.Wrappers
{
	public enum ObjectClass { Misc, Container, Foci, Money, TradeNote, Salvage, Vendor }
	public enum LongValueKey { Value, StackCount, StackMax, SlotLegacy, ItemSlots, EquippedSlots, Material, UsesRemaining }
	public enum DoubleValueKey { SalvageWorkmanship }

	public class PluginHost
	{
		public PluginHost()
		{
			Core = new CoreManager();
			Actions = new HooksWrapper(Core.WorldFilter, Core.CharacterFilter);
		}

		public CoreManager Core { get; private set; }
		public HooksWrapper Actions { get; private set; }
		/// <summary>The plugin's view, handed over when the plugin creates it.</summary>
		public IView View { get; internal set; }
	}

	public class CharacterFilter
	{
		public int Id { get; set; }
		public string Server { get; set; }
		public event EventHandler LoginComplete;

		public void CompleteLogin()
		{
			if(LoginComplete != null)
				LoginComplete(this, EventArgs.Empty);
		}
	}

	public class WorldObject
	{
		private Dictionary<LongValueKey, int> longValues = new Dictionary<LongValueKey, int>();
		private Dictionary<DoubleValueKey, double> doubleValues = new Dictionary<DoubleValueKey, double>();

		public WorldObject(int id, ObjectClass objectClass, int container, string name)
		{
			Id = id;
			ObjectClass = objectClass;
			Container = container;
			Name = name;
		}

		public int Id { get; private set; }
		public ObjectClass ObjectClass { get; private set; }
		public int Container { get; internal set; }
		public string Name { get; private set; }

		public int Values(LongValueKey key)
		{
			return Values(key, 0);
		}
		public int Values(LongValueKey key, int defaultValue)
		{
			int value;
			return longValues.TryGetValue(key, out value) ? value : defaultValue;
		}
		public double Values(DoubleValueKey key, double defaultValue)
		{
			double value;
			return doubleValues.TryGetValue(key, out value) ? value : defaultValue;
		}
		public void SetValue(LongValueKey key, int value)
		{
			longValues[key] = value;
		}
		public void SetValue(DoubleValueKey key, double value)
		{
			doubleValues[key] = value;
		}

		/// <summary>A new object like this one, in another place; the slot is left for the world to give.</summary>
		internal WorldObject copy(int id, int container)
		{
			WorldObject copy = new WorldObject(id, ObjectClass, container, Name);
			foreach(KeyValuePair<LongValueKey, int> value in longValues)
				if(value.Key != LongValueKey.SlotLegacy)
					copy.longValues[value.Key] = value.Value;
			foreach(KeyValuePair<DoubleValueKey, double> value in doubleValues)
				copy.doubleValues[value.Key] = value.Value;
			return copy;
		}
	}

	public class Vendor
	{
		public int MerchantId;
		public float BuyRate;
		public float SellRate;
		public int MaxValue;
		public List<WorldObject> Items;
	}

	public class ApproachVendorEventArgs : EventArgs
	{
		public ApproachVendorEventArgs(int merchantId)
		{
			MerchantId = merchantId;
		}

		public int MerchantId { get; private set; }
	}

	public class WorldFilter
	{
		private CharacterFilter character;
		private Dictionary<int, WorldObject> objects = new Dictionary<int, WorldObject>();
		private int nextId = 0x70000000; // ids for the objects that the game makes

		public WorldFilter(CharacterFilter character)
		{
			this.character = character;
		}

		public event EventHandler<ApproachVendorEventArgs> ApproachVendor;
		public Vendor OpenVendor { get; private set; }

		public WorldObject this[int id]
		{
			get
			{
				WorldObject wo;
				return objects.TryGetValue(id, out wo) ? wo : null;
			}
		}

		/// <summary>All objects on the character and in the packs that it carries.</summary>
		public List<WorldObject> GetInventory()
		{
			return find(wo => wo.Container == character.Id || this[wo.Container] != null && this[wo.Container].Container == character.Id);
		}
		public List<WorldObject> GetByObjectClass(ObjectClass objectClass)
		{
			return find(wo => wo.ObjectClass == objectClass);
		}
		public List<WorldObject> GetByContainer(int container)
		{
			return find(wo => wo.Container == container);
		}

		/// <summary>Adds an object; one without a slot gets the first free slot of its container.</summary>
		public void Add(WorldObject wo)
		{
			if(wo.Values(LongValueKey.SlotLegacy, -1) < 0)
			{
				int slot = 0;
				while(find(other => other.Container == wo.Container && other.Values(LongValueKey.SlotLegacy, -1) == slot).Count > 0)
					slot++;
				wo.SetValue(LongValueKey.SlotLegacy, slot);
			}
			objects[wo.Id] = wo;
		}

		/// <summary>The character opens a vendor: it sells the objects that it contains.</summary>
		public void Approach(int merchantId, float buyRate, float sellRate, int maxValue)
		{
			OpenVendor = new Vendor { MerchantId = merchantId, BuyRate = buyRate, SellRate = sellRate, MaxValue = maxValue, Items = GetByContainer(merchantId) };
			if(ApproachVendor != null)
				ApproachVendor(this, new ApproachVendorEventArgs(merchantId));
		}
		public void CloseVendor()
		{
			OpenVendor = null;
		}

		internal WorldObject create(WorldObject like, int container)
		{
			WorldObject wo = like.copy(nextId++, container);
			Add(wo);
			return wo;
		}
		internal void remove(int id)
		{
			objects.Remove(id);
		}

		private List<WorldObject> find(Predicate<WorldObject> match)
		{
			return new List<WorldObject>(objects.Values).FindAll(match);
		}
	}

	/// <summary>The client's actions. Each takes effect at once, so the client is never busy.</summary>
	public class HooksWrapper
	{
		private WorldFilter world;
		private CharacterFilter character;
		private List<int> sellList = new List<int>();
		private List<KeyValuePair<int, int>> buyList = new List<KeyValuePair<int, int>>();
		private int selectedId;

		public HooksWrapper(WorldFilter world, CharacterFilter character)
		{
			this.world = world;
			this.character = character;
			Chat = new List<string>();
		}

		/// <summary>Every line written to chat, in order.</summary>
		public List<string> Chat { get; private set; }
		public int VendorId { get { return world.OpenVendor == null ? 0 : world.OpenVendor.MerchantId; } }
		public int BusyState { get { return 0; } }
		public int SelectedStackCount { get; set; }

		public void AddChatText(string text, int color, int target)
		{
			Console.WriteLine(text);
			Chat.Add(text);
		}

		public void VendorClearSellList()
		{
			sellList.Clear();
		}
		public void VendorAddSellList(int id)
		{
			sellList.Add(id);
		}
		/// <summary>Sells the list for value x buy rate, paid in stacks of at most 25,000 pyreals in the main pack.</summary>
		public void VendorSellAll()
		{
			if(world.OpenVendor == null)
				return;
			int pay = 0;
			foreach(int id in sellList)
			{
				if(world[id] != null)
				{
					pay += (int)(world[id].Values(LongValueKey.Value) * world.OpenVendor.BuyRate);
					world.remove(id);
				}
			}
			sellList.Clear();
			WorldObject pyreal = new WorldObject(0, ObjectClass.Money, 0, "Pyreal");
			pyreal.SetValue(LongValueKey.StackMax, 25000);
			for(; pay > 0; pay -= 25000)
			{
				WorldObject stack = world.create(pyreal, character.Id);
				stack.SetValue(LongValueKey.StackCount, Math.Min(pay, 25000));
				stack.SetValue(LongValueKey.Value, Math.Min(pay, 25000));
			}
		}

		public void VendorClearBuyList()
		{
			buyList.Clear();
		}
		public void VendorAddBuyList(int id, int count)
		{
			buyList.Add(new KeyValuePair<int, int>(id, count));
		}
		/// <summary>Buys each item for value x sell rate in pyreals, into the main pack; nothing when the pyreals fall short.</summary>
		public void VendorBuyAll()
		{
			foreach(KeyValuePair<int, int> item in buyList)
			{
				WorldObject ware = world[item.Key];
				if(world.OpenVendor == null || ware == null || ware.Container != VendorId)
					continue;
				int cost = (int)Math.Round(ware.Values(LongValueKey.Value) * (double)world.OpenVendor.SellRate) * item.Value;
				List<WorldObject> pyreals = world.GetInventory().FindAll(wo => wo.ObjectClass == ObjectClass.Money && wo.Name == "Pyreal");
				if(pyreals.Sum(wo => wo.Values(LongValueKey.Value)) < cost)
					continue;
				foreach(WorldObject stack in pyreals)
				{
					int take = Math.Min(cost, stack.Values(LongValueKey.StackCount));
					moveCount(stack, null, take);
					cost -= take;
				}
				for(int i = 0; i < item.Value; i++)
					world.create(ware, character.Id);
			}
			buyList.Clear();
		}

		public void SelectItem(int id)
		{
			selectedId = id;
			SelectedStackCount = world[id] == null ? 0 : world[id].Values(LongValueKey.StackCount, 1);
		}

		/// <summary>Merges the selected count into a same-named stack at that slot of the container, else moves the object there.</summary>
		public void MoveItem(int id, int container, int slot, bool stack)
		{
			WorldObject wo = world[id];
			if(wo == null)
				return;
			int count = id == selectedId ? SelectedStackCount : wo.Values(LongValueKey.StackCount, 1);
			foreach(WorldObject target in world.GetByContainer(container))
			{
				int room = target.Values(LongValueKey.StackMax, 1) - target.Values(LongValueKey.StackCount, 1);
				if(stack && target.Id != id && target.Name == wo.Name && target.Values(LongValueKey.SlotLegacy, -1) == slot && room > 0)
				{
					moveCount(wo, target, Math.Min(count, room));
					return;
				}
			}
			wo.Container = container;
			wo.SetValue(LongValueKey.SlotLegacy, slot);
		}

		/// <summary>Takes count units from a stack, with their value, and gives them to another, if any.</summary>
		private void moveCount(WorldObject from, WorldObject to, int count)
		{
			int unitValue = from.Values(LongValueKey.Value) / Math.Max(1, from.Values(LongValueKey.StackCount, 1));
			addToStack(from, -count, unitValue);
			if(to != null)
				addToStack(to, count, unitValue);
		}

		private void addToStack(WorldObject wo, int count, int unitValue)
		{
			wo.SetValue(LongValueKey.StackCount, wo.Values(LongValueKey.StackCount, 1) + count);
			wo.SetValue(LongValueKey.Value, wo.Values(LongValueKey.Value) + count * unitValue);
			if(wo.Values(LongValueKey.StackCount) <= 0)
				world.remove(wo.Id);
		}
	}

	// Event data of the host's events that the plugin has handlers for but does not hook.
	public class SpellCastEventArgs : EventArgs { }
	public class ChangeEnchantmentsEventArgs : EventArgs { }
	public class ChangeFellowshipEventArgs : EventArgs { }
	public class ChangePlayerEventArgs : EventArgs { }
	public class ChangePortalModeEventArgs : EventArgs { }
	public class SettingsEventArgs : EventArgs { }
	public class ChangeShortcutEventArgs : EventArgs { }
	public class ChangeSpellbarEventArgs : EventArgs { }
	public class ChangeVitalEventArgs : EventArgs { }
	public class ChangeExperienceEventArgs : EventArgs { }
	public class DeathEventArgs : EventArgs { }
	public class LoginEventArgs : EventArgs { }
	public class LogoffEventArgs : EventArgs { }
	public class SpellbookEventArgs : EventArgs { }
	public class StatusMessageEventArgs : EventArgs { }
	public class AcceptTradeEventArgs : EventArgs { }
	public class AddTradeItemEventArgs : EventArgs { }
	public class ChangeObjectEventArgs : EventArgs { }
	public class CreateObjectEventArgs : EventArgs { }
	public class DeclineTradeEventArgs : EventArgs { }
	public class EndTradeEventArgs : EventArgs { }
	public class EnterTradeEventArgs : EventArgs { }
	public class FailToAddTradeItemEventArgs : EventArgs { }
	public class MoveObjectEventArgs : EventArgs { }
	public class ReleaseObjectEventArgs : EventArgs { }
	public class ResetTradeEventArgs : EventArgs { }
}
