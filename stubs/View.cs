// Stand-in for the view library (MyClasses.MetaViewWrappers) and the view service under it
// (VirindiViewService, VirindiViewService.Controls). It is not the real library and draws nothing:
// a view is built from the plugin's embedded view XML, one control object for each named control,
// and each control has one way to act as a user's click, for the start program and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Decal.Adapter.Wrappers;
using MyClasses.MetaViewWrappers;
using VirindiViewService;
using VirindiViewService.Controls;

namespace MyClasses.MetaViewWrappers
{
	public interface IControl { }
	public interface IView : IDisposable
	{
		IControl this[string name] { get; }
	}
	public interface IButton : IControl
	{
		event EventHandler Hit;
	}
	public interface ICheckBox : IControl
	{
		bool Checked { get; set; }
		event EventHandler<MVCheckBoxChangeEventArgs> Change;
		event EventHandler Change_Old;
	}
	public interface ISlider : IControl
	{
		int Position { get; set; }
		event EventHandler<MVIndexChangeEventArgs> Change;
	}
	public interface IStaticText : IControl { }
	public interface INotebook : IControl { }
	public interface IList : IControl
	{
		IListRow this[int row] { get; }
		IListRow Add();
		event EventHandler<MVListSelectEventArgs> Selected;
	}
	public interface IListRow
	{
		IListCell this[int column] { get; }
	}
	public interface IListCell
	{
		object this[int subValue] { get; set; }
	}

	public class MVCheckBoxChangeEventArgs : EventArgs { }
	public class MVIndexChangeEventArgs : EventArgs { }
	public class MVListSelectEventArgs : EventArgs
	{
		public MVListSelectEventArgs(int row, int column)
		{
			Row = row;
			Column = column;
		}

		public int Row { get; private set; }
		public int Column { get; private set; }
	}

	public static class ViewSystemSelector
	{
		/// <summary>Builds the view from the caller's embedded view XML and hands it to the host.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static IView CreateViewResource(PluginHost host, string resource)
		{
			Stream xml = Assembly.GetCallingAssembly().GetManifestResourceStream(resource);
			if(xml == null)
				throw new ArgumentException("No embedded view XML named " + resource);
			using(xml)
				host.View = new ViewWindow(host, XDocument.Load(xml));
			return host.View;
		}
	}
}

namespace VirindiViewService
{
	public class ViewWindow : IView
	{
		private PluginHost host;
		private Dictionary<string, IControl> controls = new Dictionary<string, IControl>();

		public ViewWindow(PluginHost host, XDocument xml)
		{
			this.host = host;
			foreach(XElement control in xml.Descendants("control").Where(e => e.Attribute("name") != null))
				controls.Add((string)control.Attribute("name"), create(control));
		}

		public IControl this[string name]
		{
			get
			{
				IControl control;
				if(!controls.TryGetValue(name, out control))
					throw new KeyNotFoundException("The view has no control named " + name);
				return control;
			}
		}

		public void Dispose()
		{
			if(host.View == this)
				host.View = null;
		}

		private static IControl create(XElement control)
		{
			switch((string)control.Attribute("progid"))
			{
				case "DecalControls.PushButton": return new ViewButton();
				case "DecalControls.Checkbox": return new ViewCheckBox();
				case "DecalControls.Slider": return new ViewSlider((int)control.Attribute("minimum"), (int)control.Attribute("maximum"));
				case "DecalControls.StaticText": return new ViewText();
				case "DecalControls.Notebook": return new ViewNotebook();
				case "DecalControls.List": return new ViewList(control.Elements("column").Select(c => (string)c.Attribute("progid")).ToArray());
			}
			throw new NotSupportedException("No control for progid " + control.Attribute("progid") + " of " + control.Attribute("name"));
		}
	}
}

namespace VirindiViewService.Controls
{
	public class ViewButton : IButton
	{
		public event EventHandler Hit;

		public void Click()
		{
			if(Hit != null)
				Hit(this, EventArgs.Empty);
		}
	}

	public class ViewCheckBox : ICheckBox
	{
		public bool Checked { get; set; }
		public event EventHandler<MVCheckBoxChangeEventArgs> Change;
		public event EventHandler Change_Old;

		public void Click()
		{
			Checked = !Checked;
			if(Change != null)
				Change(this, new MVCheckBoxChangeEventArgs());
			if(Change_Old != null)
				Change_Old(this, EventArgs.Empty);
		}
	}

	public class ViewSlider : ISlider
	{
		private int minimum, maximum;

		public ViewSlider(int minimum, int maximum)
		{
			this.minimum = minimum;
			this.maximum = maximum;
		}

		public int Position { get; set; }
		public event EventHandler<MVIndexChangeEventArgs> Change;

		public void Slide(int position)
		{
			Position = Math.Max(minimum, Math.Min(maximum, position));
			if(Change != null)
				Change(this, new MVIndexChangeEventArgs());
		}
	}

	public class ViewText : IStaticText { }
	public class ViewNotebook : INotebook { }

	public class ViewList : IList
	{
		private const string CHECKCOLUMN = "DecalControls.CheckColumn";
		private string[] columns;
		private List<ListRow> rows = new List<ListRow>();

		public ViewList(string[] columns)
		{
			this.columns = columns;
		}

		public int RowCount { get { return rows.Count; } }
		public IListRow this[int row] { get { return rows[row]; } }
		public event EventHandler<MVListSelectEventArgs> Selected;

		public IListRow Add()
		{
			ListRow row = new ListRow(columns.Select(c => new ListCell(c == CHECKCOLUMN ? (object)false : null)).ToArray());
			rows.Add(row);
			return row;
		}

		/// <summary>A click on a cell: a check cell flips, then the list says which cell was hit.</summary>
		public void Click(int row, int column)
		{
			if(columns[column] == CHECKCOLUMN)
				rows[row][column][0] = !(bool)rows[row][column][0];
			if(Selected != null)
				Selected(this, new MVListSelectEventArgs(row, column));
		}
	}

	public class ListRow : IListRow
	{
		private ListCell[] cells;

		public ListRow(ListCell[] cells)
		{
			this.cells = cells;
		}

		public IListCell this[int column] { get { return cells[column]; } }
	}

	public class ListCell : IListCell
	{
		private object[] values = new object[2];

		public ListCell(object value)
		{
			values[0] = value;
		}

		public object this[int subValue]
		{
			get { return values[subValue]; }
			set { values[subValue] = value; }
		}
	}
}
