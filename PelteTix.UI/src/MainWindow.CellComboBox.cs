/*
 * Builds the grid-cell combo box for choosing a propellant, bound to the row's PropellantChoices
 * and two-way to its Propellant, and declares an auto-layout struct pairing a count with an array
 * of times.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
namespace PelteTix.UI;

public partial class MainWindow : Window
{
	private partial class GrainViewBuilders
	{
		public static object BuildCellComboBox(IServiceProvider serviceProvider)
		{
			ComboBox comboBox = new ComboBox();
			comboBox.Classes.Add("gridCell");
			// The negated binding hides the cell on phantom rows.
			comboBox.Bind(Visual.IsVisibleProperty, new Binding("!IsPhantom"));
			comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("PropellantChoices"));
			comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Propellant") { Mode = BindingMode.TwoWay });
			comboBox.MinWidth = 110.0;
			return comboBox;
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct TestDataBuffer
	{
		public int TestCount;

		public double[] testTime;
	}
}
