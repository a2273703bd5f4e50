using System.Collections.Generic;

using Decal.Adapter.Wrappers;

namespace Sellvage
{
	/// <summary>
	/// What was seen of each vendor: buy rate, max value and the items it sells. They are read
	/// from the world filter whenever the vendor asked for is the open one.
	/// </summary>
	public class VendorCache
	{
		private PluginHost host;
		private WorldFilter worldFilter;
		private Dictionary<int, VendorData> vendors = new Dictionary<int, VendorData>();

		public class VendorData
		{
			public float BuyRate;
			public int MaxValue;
			public Dictionary<int, VendorItem> Items = new Dictionary<int, VendorItem>();
		}

		public VendorCache(PluginHost host, WorldFilter worldFilter)
		{
			this.host = host;
			this.worldFilter = worldFilter;
		}

		/// <returns>Null for a vendor never seen open.</returns>
		public VendorData getVendorData(int vendorId)
		{
			Vendor vendor = worldFilter.OpenVendor;
			if(vendorId != 0 && vendor != null && host.Actions.VendorId == vendorId)
			{
				VendorData data = new VendorData { BuyRate = vendor.BuyRate, MaxValue = vendor.MaxValue };
				foreach(WorldObject wo in vendor.Items)
					data.Items[wo.Id] = new VendorItem(wo);
				vendors[vendorId] = data;
			}
			VendorData cached;
			vendors.TryGetValue(vendorId, out cached);
			return cached;
		}

		public Dictionary<int, VendorItem> getVendorInventory(int vendorId)
		{
			VendorData data = getVendorData(vendorId);
			return data == null ? new Dictionary<int, VendorItem>() : data.Items;
		}

		public float getVendorBuyRate(int vendorId)
		{
			VendorData data = getVendorData(vendorId);
			return data == null ? 0.0f : data.BuyRate;
		}

		public int getVendorMaxValue(int vendorId)
		{
			VendorData data = getVendorData(vendorId);
			return data == null ? 0 : data.MaxValue;
		}
	}

	public class VendorItem
	{
		private WorldObject item;

		public VendorItem(WorldObject item)
		{
			this.item = item;
		}

		public int Id { get { return item.Id; } }

		public long Values(LongValueKey key, long defaultValue)
		{
			return item.Values(key, (int)defaultValue);
		}
	}
}
