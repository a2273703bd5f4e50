using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Decal.Adapter.Wrappers;

namespace Sellvage
{
	/// <summary>
	/// The settings of one server, kept as XML in the file that load and save are given.
	/// </summary>
	public class PluginSettings
	{
		static XmlSerializer serializer = new XmlSerializer(typeof(PluginSettings));

		public int delay;
		public bool chkBuyMMDsEarly;
		public bool chkFilterNotSuitable;
		public bool chkFilterOpenVendor;
		public bool chkFilterYouObtain;
		public bool Debug;
		public int outputWindow;

		/// <summary>
		/// Material id to [partial, full, all], the P, F and T columns of the materials list.
		/// </summary>
		[XmlIgnore]
		public Dictionary<int, bool[]> materialConfig = new Dictionary<int, bool[]>();

		public class MaterialSetting
		{
			[XmlAttribute]
			public int material;
			public bool[] config;
		}

		/// <summary>
		/// The material table in a form that the serializer can write and read.
		/// </summary>
		public MaterialSetting[] materials
		{
			get
			{
				List<MaterialSetting> settings = new List<MaterialSetting>();
				foreach(KeyValuePair<int, bool[]> item in materialConfig)
					settings.Add(new MaterialSetting { material = item.Key, config = item.Value });
				return settings.ToArray();
			}
			set
			{
				materialConfig.Clear();
				foreach(MaterialSetting setting in value)
					materialConfig[setting.material] = setting.config;
			}
		}

		/// <summary>
		/// A missing file gives default settings; so does a broken one, with an entry in the error log.
		/// </summary>
		public static PluginSettings load(string file, string errorLogFile)
		{
			if(File.Exists(file))
			{
				try
				{
					using(FileStream stream = File.OpenRead(file))
						return (PluginSettings)serializer.Deserialize(stream);
				}
				catch(Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
			}
			return new PluginSettings();
		}

		public void save(string file, string errorLogFile)
		{
			try
			{
				using(FileStream stream = File.Create(file))
					serializer.Serialize(stream, this);
			}
			catch(Exception ex) { ErrorLogging.LogError(errorLogFile, ex); }
		}

		public void configureMaterial(int material, bool partial, bool full, bool all)
		{
			materialConfig[material] = new bool[3] { partial, full, all };
		}

		/// <summary>
		/// A bag is sold when its material's row has P; a full bag (100 units) needs F as well, and
		/// a workmanship 10 bag needs T as well. An unknown material is not sold.
		/// </summary>
		public bool sellItem(WorldObject wo)
		{
			bool[] config;
			if(!materialConfig.TryGetValue(wo.Values(LongValueKey.Material, 0), out config))
				return false;
			bool full = wo.Values(LongValueKey.UsesRemaining, 0) >= 100;
			bool workmanship10 = wo.Values(DoubleValueKey.SalvageWorkmanship, 0.0) >= 10;
			return isSet(config, 0) && (!full || isSet(config, 1)) && (!workmanship10 || isSet(config, 2));
		}

		private static bool isSet(bool[] config, int column)
		{
			return config.Length > column && config[column];
		}
	}
}
