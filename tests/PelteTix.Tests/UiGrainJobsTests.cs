/*
 * Drives the main window headless the way a user would, and also covers the grain shape editor,
 * the import dialogs and the burn-back eroder on their own. Most tests go through WithWindow,
 * which builds a new motor in the static AppSession from the given grains and opens the window.
 * The test then selects rows, fills editor boxes, raises button and menu clicks or presses keys,
 * and checks the session's motor and the pixels of the rendered views. Short Task.Delay pauses
 * after each action let queued UI work finish before anything is read. Steps that normally follow
 * a file picker are reached through reflection in Invoke, and every image check goes through
 * Decode to get SkiaSharp pixels. The LicenseGate collection runs these tests one after another
 * with the other tests in that collection, which matters because WithWindow rewrites the saved
 * settings.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using PelteTix.Core;
using PelteTix.UI;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Licensing;
using PelteTix.UI.Rendering;
using PelteTix.UI.Session;
using SkiaSharp;
using Xunit;

namespace PelteTix.Tests;

// The grain grid, grain editor and the views of the main window, run headless through its own
// buttons, menus, keys and dialogs.
[Collection("LicenseGate")]
public class UiGrainJobsTests
{
    // Every type the editor's list offers (unlicensed): the fields typed into the editor's boxes,
    // and the grain values Add Grain must give the motor.
    [Theory]
    [InlineData("BATES", "Core=1", "CoreDiameter=1")]
    [InlineData("Tablet", "Core=1", "CoreDiameter=1")]
    [InlineData("D Grain", "Core=0.5", "Offset=0.5")]
    [InlineData("Moon", "Core=1 Offset=0.5", "CoreDiameter=1 Offset=0.5")]
    [InlineData("Star", "Core=1.2 Offset=0.5 Points=5", "StarMajorWidth=1.2 StarMinorWidth=0.5 StarPoints=5")]
    [InlineData("C Slot", "Core=0.5 Offset=1", "CoreDiameter=0.5 Offset=1")]
    [InlineData("X Core", "Core=1 Offset=0.3", "CoreDiameter=1 Offset=0.3")]
    [InlineData("Finocyl", "Core=1 Offset=0.2 FinLength=0.6 Points=6", "CoreDiameter=1 Offset=0.2 FinLength=0.6 StarPoints=6")]
    [InlineData("Tapered Core", "Core=1 Offset=3 FinLength=0.6", "CoreDiameter=1 CoreLength=3 CoreTipDiameter=0.6")]
    [InlineData("Tapered Finocyl", "Core=1 Offset=0.2 FinLength=2 Points=6 CoreAft=1.2 CoreLen=0 FinWFwd=1.2 FinWAft=1.3",
        "CoreDiameter=1 Offset=0.2 FinAxialLength=2 StarPoints=6 CoreDiameterAft=1.2 FinWidthFwd=1.2 FinWidthAft=1.3")]
    public Task EachTypeTheEditorOffersReachesTheMotorShowsItsFieldsAndIsDrawn(string type, string fields, string expected) => WithWindow([], async w =>
    {
        // The combo's items are the type names as strings. Choosing the type first decides which
        // shape boxes the editor shows, and the next assertion depends on that.
        Find<ComboBox>(w, "GrainTypeCombo").SelectedItem = type;
        var typed = Pairs(fields);
        string[] shapeBoxes = { "Core", "Offset", "FinLength", "Points", "CoreAft", "CoreLen", "FinWFwd", "FinWAft" };
        // The visible shape boxes must be exactly the boxes typed for this type. For Moon that is
        // only Core and Offset. Both sides are sorted, so the order of the dictionary does not
        // matter.
        Assert.Equal(typed.Keys.Order(), shapeBoxes.Where(b => Find<TextBox>(w, b + "Box").IsVisible).Order());
        Find<TextBox>(w, "GrainLengthBox").Text = "4";
        Find<TextBox>(w, "GrainDiameterBox").Text = "3";
        // Values are written back with the invariant culture so the boxes get a dot decimal on any
        // locale, matching how Pairs parsed them.
        foreach (var (box, value) in typed) Find<TextBox>(w, box + "Box").Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The button is found by its exact Content, access-key underscore included.
        Click(w, "_Add Grain");

        // Grains are numbered from 1, which Lengths also relies on.
        Grain g = AppSession.CurrentMotor.GetGrain(1);
        Assert.Equal((type, 4.0, 3.0), (g.GrainTypeText, g.Length, g.Diameter));
        // Each expected property is read by reflection and compared to six decimal places. The
        // same box lands on different properties per type: for Star, Core fills StarMajorWidth and
        // Offset fills StarMinorWidth, while for Tapered Core, Offset fills CoreLength.
        foreach (var (property, value) in Pairs(expected))
            Assert.Equal(value, Convert.ToDouble(typeof(Grain).GetProperty(property)!.GetValue(g)), 6);

        // Selecting the grain again shows back what was typed.
        DataGrid grid = Find<DataGrid>(w, "GrainGrid");
        // The motor holds one grain, so index 1 is the row after it, where the test expects an
        // empty Core box. Going back to row 0 must then refill every box with the typed values.
        grid.SelectedIndex = 1;
        // The pause lets the selection handler refill the editor before the boxes are read.
        await Task.Delay(20);
        Assert.Equal("", Find<TextBox>(w, "CoreBox").Text);
        grid.SelectedIndex = 0;
        await Task.Delay(20);
        foreach (var (box, value) in typed) Assert.Equal(value, double.Parse(Find<TextBox>(w, box + "Box").Text!), 6);

        // The cross-section holds propellant and port, the axial view the grain, the 3-D view the solid.
        SKBitmap section = Decode(Find<Image>(w, "CrossSectionImage").Source);
        // Only the presence of both colours is checked, not which pixels hold which.
        Assert.Contains(section.Pixels, p => p == SKColors.Black);
        Assert.Contains(section.Pixels, p => p == SKColors.White);
        Find<TabControl>(w, "SectionTabs").SelectedItem = Find<TabItem>(w, "AxialTab");
        await Task.Delay(50);
        // Orange pixels are counted on a fresh render of the axial view, and more than 100 are
        // required.
        Assert.True(Count(Render(Find<MotorAxialView>(w, "AxialView")), Orange) > 100);
        Find<TabControl>(w, "SectionTabs").SelectedItem = Find<TabItem>(w, "View3DTab");
        await Task.Delay(50);
        // Pixels whose red exceeds blue by more than 30 are counted as drawn solid.
        Assert.True(Count(Decode(Viewport(w).Bitmap), p => p.Red - p.Blue > 30) > 100);
    });

    [Fact]
    public Task ClickingThePlusRowAddsAGrain() => WithWindow([], async w =>
    {
        // The plus row is the one whose GrainRow has IsPhantom set, and its first cell is used.
        DataGridCell plus = Find<DataGrid>(w, "GrainGrid").GetVisualDescendants().OfType<DataGridCell>()
            .First(c => c.DataContext is MainWindow.GrainRow { IsPhantom: true });
        // The offset of 10,10 inside the cell is translated into window coordinates, because
        // headless mouse input is given relative to the window.
        Point at = plus.TranslatePoint(new Point(10, 10), w)!.Value;
        // A real pointer press and release is used here instead of a raised event, so the grid's
        // own pointer handling is what adds the grain.
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        await Task.Delay(50);
        // The motor started empty, so one click must give exactly one grain.
        Assert.Equal(1, AppSession.CurrentMotor.GrainCount);
    });

    [Fact]
    public Task InsertPutsACopyOfTheSelectedGrainRightAfterIt() => WithWindow([Bates(2), Bates(3)], async w =>
    {
        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 0;
        // With row 0 selected, [2, 3] becomes [2, 2, 3]: the copy goes right after the original,
        // not at the end.
        Click(GridMenu(w, "_Insert Grain"));
        await Task.Delay(50);
        Assert.Equal(new[] { 2.0, 2.0, 3.0 }, Lengths());
    });

    [Fact]
    public Task InsertCopiesARevolvedGrainWithItsProfile() => WithWindow([new Grain { GrainType = 13,
        RevolvedProfile = MeridionalOutline.FromProfile([0, 4, 4, 0], [0.5, 0.5, 1.5, 1.5]) }], async w =>
    {
        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 0;
        Click(GridMenu(w, "_Insert Grain"));
        await Task.Delay(50);
        Grain copy = AppSession.CurrentMotor.GetGrain(2);
        // The profile spans 0 to 4 axially at radii 0.5 to 1.5, so the copy is expected to have
        // Length 4, Diameter 3 (twice 1.5) and Offset 0.5, taken from the copied profile.
        Assert.Equal((4.0, 3.0, 0.5), (copy.Length, copy.Diameter, copy.Offset));
        Assert.Null(copy.GeometryError);
    });

    [Fact]
    public Task RemoveDeletesTheSelectedGrain() => WithWindow([Bates(2), Bates(3), Bates(5)], async w =>
    {
        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 1;
        // Removing the middle row turns [2, 3, 5] into [2, 5].
        Click(w, "_Remove");
        await Task.Delay(50);
        Assert.Equal(new[] { 2.0, 5.0 }, Lengths());
    });

    [Fact]
    public Task MoveUpAndDownReorderTheGrainsAndKeepTheMovedOneSelected() => WithWindow([Bates(2), Bates(3), Bates(5)], async w =>
    {
        DataGrid grid = Find<DataGrid>(w, "GrainGrid");
        grid.SelectedIndex = 2;
        // Moving the last grain up turns [2, 3, 5] into [2, 5, 3], and the selection must follow
        // it to index 1.
        Click(w, "Move _Up");
        await Task.Delay(50);
        Assert.Equal(new[] { 2.0, 5.0, 3.0 }, Lengths());
        Assert.Equal(1, grid.SelectedIndex);
        grid.SelectedIndex = 0;
        // Moving the first grain down turns [2, 5, 3] into [5, 2, 3], and the moved grain is again
        // selected at index 1.
        Click(w, "Move _Down");
        await Task.Delay(50);
        Assert.Equal(new[] { 5.0, 2.0, 3.0 }, Lengths());
        Assert.Equal(1, grid.SelectedIndex);
    });

    [Fact]
    public Task SelectAllThenDeleteRemovesEveryGrainOnceConfirmed() => WithWindow([Bates(2), Bates(3), Bates(5)], async w =>
    {
        // The menu item's Click is raised directly, without opening the context menu.
        Click(GridMenu(w, "Select _All Grains"));
        Assert.Equal(3, Find<DataGrid>(w, "GrainGrid").SelectedItems.Count);
        Click(GridMenu(w, "_Delete Selected Grains"));
        ConfirmDialog confirm = await WaitForAsync(() => w.OwnedWindows.OfType<ConfirmDialog>().FirstOrDefault());
        // Nothing is removed while the dialog is open; only Yes deletes.
        Assert.Equal(3, AppSession.CurrentMotor.GrainCount);
        Click(confirm.FindControl<Button>("YesButton")!);
        await Task.Delay(50);
        Assert.Equal(0, AppSession.CurrentMotor.GrainCount);
    });

    [Fact]
    public Task GridKeysInsertDeleteAndEnterOnThePlusRow() => WithWindow([Bates(2), Bates(3)], async w =>
    {
        DataGrid grid = Find<DataGrid>(w, "GrainGrid");
        // The window is activated and the grid focused so the headless key presses reach the grid.
        w.Activate();
        grid.SelectedIndex = 1;
        grid.Focus();
        // Insert on row 1 duplicates the length-3 grain after it, giving [2, 3, 3].
        w.KeyPressQwerty(PhysicalKey.Insert, RawInputModifiers.None);
        await Task.Delay(50);
        Assert.Equal(new[] { 2.0, 3.0, 3.0 }, Lengths());
        grid.SelectedIndex = 0;
        // Delete on row 0 leaves [3, 3].
        w.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        await Task.Delay(50);
        Assert.Equal(new[] { 3.0, 3.0 }, Lengths());
        grid.SelectedIndex = 2;
        // With two grains, index 2 is the plus row, and Enter there adds a third grain.
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await Task.Delay(50);
        Assert.Equal(3, AppSession.CurrentMotor.GrainCount);
    });

    [Fact]
    public Task ACellEditedInTheGridReachesTheMotor() => WithWindow([new Grain { GrainType = 4, Length = 4, Diameter = 3, StarMajorWidth = 1.2, StarMinorWidth = 0.5, StarPoints = 5 }], async w =>
    {
        // Length goes straight to the grain. The Core column writes StarMajorWidth, and
        // StarMinorWidth must keep its 0.5. The row's Core text is expected with three decimals,
        // so 1.1 reads back as "1.100".
        await EditCellAsync(w, "Length", "5");
        await EditCellAsync(w, "Core", "1.1");
        Grain g = AppSession.CurrentMotor.GetGrain(1);
        Assert.Equal((5.0, 1.1, 0.5), (g.Length, g.StarMajorWidth, g.StarMinorWidth));
        Assert.Equal("1.100", ((MainWindow.GrainRow)Find<DataGrid>(w, "GrainGrid").SelectedItem!).Core);
    });

    [Fact]
    public Task ABlankedOffsetCellKeepsAStarsMinorWidth() => WithWindow([new Grain { GrainType = 4, Length = 4, Diameter = 3, StarMajorWidth = 1.2, StarMinorWidth = 0.5, StarPoints = 5 }], async w =>
    {
        // A blanked Offset cell must leave StarMinorWidth at 0.5, neither zeroing nor clearing it.
        await EditCellAsync(w, "Offset", "");
        Assert.Equal(0.5, AppSession.CurrentMotor.GetGrain(1).StarMinorWidth);
    });

    [Fact]
    public Task ApplyWritesTheEditorOntoEverySelectedGrain() => WithWindow([Bates(2), Bates(3), Bates(5)], async w =>
    {
        Click(GridMenu(w, "Select _All Grains"));
        // The pause lets the selection fill the editor before its boxes are changed.
        await Task.Delay(20);
        Find<ComboBox>(w, "GrainTypeCombo").SelectedItem = "Moon";
        Find<TextBox>(w, "GrainLengthBox").Text = "6";
        Find<TextBox>(w, "OffsetBox").Text = "0.4";
        // The Core box is not touched. The expected CoreDiameter of 1.0 is the value each Bates
        // grain started with, while the type, Length and Offset come from the editor.
        Click(w, "A_pply");
        await Task.Delay(50);
        // GetGrain is passed as a method group over grain numbers 1 to 3.
        Assert.All(Enumerable.Range(1, 3).Select(AppSession.CurrentMotor.GetGrain),
            g => Assert.Equal(("Moon", 6.0, 1.0, 0.4), (g.GrainTypeText, g.Length, g.CoreDiameter, g.Offset)));
    });

    [Fact]
    public Task ViewMotorIn3DShowsTheGrainsOnThe3DTab() => WithWindow([Bates(2), Bates(3)], async w =>
    {
        Find<TabControl>(w, "SectionTabs").SelectedItem = Find<TabItem>(w, "AxialTab");
        // The menu item is found anywhere in the window's logical tree by its exact header.
        Click(w.GetLogicalDescendants().OfType<MenuItem>().First(m => m.Header as string == "View Motor in _3-D"));
        await Task.Delay(50);
        // The view starts on the axial tab, so the tab switch can only have come from the menu
        // item.
        Assert.Same(Find<TabItem>(w, "View3DTab"), Find<TabControl>(w, "SectionTabs").SelectedItem);
        Assert.True(Count(Decode(Viewport(w).Bitmap), p => p.Red - p.Blue > 30) > 100);
    });

    [Fact]
    public Task The3DViewOpenedBurntOutFramesTheGrainsOnceTheSliderComesBack() => WithWindow([Bates(1.5), Bates(1.5)], async w =>
    {
        TabControl tabs = Find<TabControl>(w, "SectionTabs");
        tabs.SelectedItem = Find<TabItem>(w, "AxialTab");
        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 0;
        Slider slider = Find<Slider>(w, "ErodeSlider");
        slider.Value = 1; // a first scrub builds the frames and sets the slider's range to the web
        // Moving the slider to its maximum shows the grains burnt out before the 3-D tab is
        // opened, and the viewport is then expected to be hidden.
        slider.Value = slider.Maximum;
        tabs.SelectedItem = Find<TabItem>(w, "View3DTab");
        await Task.Delay(50);
        Assert.False(Viewport(w).IsVisible);

        slider.Value = 0;
        await Task.Delay(50);
        // The view was first opened burnt out, so this count measures how the grains are framed
        // once the slider returns to 0.
        int shown = Count(Decode(Viewport(w).Bitmap), p => p.Red - p.Blue > 30);
        // Opened afresh, the view frames the grains.
        tabs.SelectedItem = Find<TabItem>(w, "AxialTab");
        tabs.SelectedItem = Find<TabItem>(w, "View3DTab");
        await Task.Delay(50);
        int framed = Count(Decode(Viewport(w).Bitmap), p => p.Red - p.Blue > 30);
        // The two counts must agree within 20 percent; for example, 1000 framed pixels allow 800
        // to 1200 shown.
        Assert.InRange(shown, framed * 0.8, framed * 1.2);
    });

    [Fact]
    public Task TheBurnBackScrubsAndPlaysAndStopsAgain() => WithWindow([Bates(4)], async w =>
    {
        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 0;
        Image section = Find<Image>(w, "CrossSectionImage");
        // The white pixels of the unburnt section give a baseline for the port's area.
        int unburntPort = Count(Decode(section.Source), p => p == SKColors.White);
        Slider slider = Find<Slider>(w, "ErodeSlider");
        // A deeper burn must widen the port, and the depth label is shown in inches.
        slider.Value = 40;
        Assert.True(Count(Decode(section.Source), p => p == SKColors.White) > unburntPort);
        Assert.EndsWith(" in", Find<TextBlock>(w, "ErodeDepthText").Text);

        Find<ComboBox>(w, "BurnSpeedCombo").SelectedIndex = 2;
        Button play = Find<Button>(w, "ErodePlayButton");
        Click(play);
        // The loop waits up to 100 rounds of 20 ms for playback to carry the slider past 40.
        for (int i = 0; i < 100 && slider.Value <= 40; i++) await Task.Delay(20);
        // The second click on the same button stops playback. After a further 150 ms the value
        // must not have moved.
        Click(play);
        double stoppedAt = slider.Value;
        Assert.True(stoppedAt > 40);
        await Task.Delay(150);
        Assert.Equal(stoppedAt, slider.Value);
    });

    [Fact]
    public Task TheShapeEditorWritesItsShapeOntoTheSelectedCustomGrain() => WithWindow([new Grain { GrainType = 11, Length = 4, Diameter = 3 }], async w =>
    {
        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 0;
        Click(w, "Edit Shape...");
        // The editor opens as an owned window, so it is polled for instead of awaited.
        GrainShapeEditorWindow editor = await WaitForAsync(() => w.OwnedWindows.OfType<GrainShapeEditorWindow>().FirstOrDefault());
        Click(editor.FindControl<Button>("AddSlotButton")!);
        Click(editor.FindControl<Button>("OkButton")!);
        await Task.Delay(50);

        Grain g = AppSession.CurrentMotor.GetGrain(1);
        // After Add Slot, the design is expected to hold two features.
        Assert.Equal(2, g.ShapeDesign.Features.Count);
        Assert.Null(g.GeometryError);
        Assert.Contains(Decode(Find<Image>(w, "CrossSectionImage").Source).Pixels, p => p == SKColors.White);
    });

    [Fact]
    public Task TheShapeEditorGrabsAFeatureWhereItIsDrawn() => HeadlessUi.Run(() =>
    {
        // One hole a quarter turn round: the preview and the pointer must agree on where it is.
        var design = new GrainShapeDesign { OuterDiameter = 3 };
        design.Features.Add(new ShapeFeature { Kind = ShapeFeatureKind.Holes, Count = 1, Width = 0.6, InnerRadius = 0.9, RotationDegrees = 90 });
        var editor = new GrainShapeEditorWindow(design, 3, null!, null!, "in");
        editor.Show();
        // The hole is the only white in the preview. Its centre is the average position of those
        // pixels, with x = i % width and y = i / width; for example, index 530 in a 220-wide image
        // is (90, 2).
        SKBitmap preview = Decode(editor.FindControl<Image>("PreviewImage")!.Source);
        SKColor[] pixels = preview.Pixels;
        var hole = Enumerable.Range(0, pixels.Length).Where(i => pixels[i] == SKColors.White).ToList();
        var centre = new Point(hole.Average(i => i % preview.Width), hole.Average(i => i / preview.Width));

        // Grabbed at the hole drawn in the preview and dragged to the left of the centre.
        Assert.True(editor.BeginDrag(centre));
        // The drag ends 100 pixels left of the preview's centre at the same height, which turns
        // the hole from 90 to 180 degrees.
        editor.ContinueDrag(new Point(preview.Width / 2.0 - 100, preview.Height / 2.0));
        editor.EndDrag();
        Click(editor.FindControl<Button>("OkButton")!);
        // The absolute value accepts either 180 or -180, within one degree.
        Assert.Equal(180, Math.Abs(editor.Result.Features[0].RotationDegrees), 1);
        return Task.CompletedTask;
    });

    [Fact]
    public Task ScriptedSvgImportGivesTheLoadedGrainItsShapeAndKeepsItsLengthAndDiameter() => HeadlessUi.Run(async () =>
    {
        string dir = Directory.CreateTempSubdirectory("grain-imports-").FullName;
        string bsx = Path.Combine(dir, "one.bsx"), svg = Path.Combine(dir, "hole.svg");
        // The motor file holds one grain of length 3 and diameter 2. The SVG has an outer circle
        // of radius 0.9 and a small circular hole.
        File.WriteAllText(bsx, """
            <Motor Name="One" DiameterMM="54" Length="3" Delays="0" HardwareWeight="0.5" MFGCode="EX" ThrustMethod="1" ThrustCoefGiven="1.2" UseTestData="0" TestDataName="">
              <Nozzle ThroatDia="0.3" ExitDia="0.8" AmbientPressure="14.7" NozzleEfficiency="85" NozzleErosionRate="0" NozzleErosionCoeff="0" NozzleSlagCoeff="0" ThroatLength="0.1" ConvergenceAngle="30" DivergenceAngle="12" />
              <Grain Type="1" Length="3" Diameter="2" EndsInhibited="0" Propellant="ScriptProp" CoreDiameter="0.75"><Propellant Name="ScriptProp" Density="0.0639" CStar="2900" BallisticA="0.0665" BallisticN="0.319" SpecificHeatRatio="1.1361" MolarMass="39.9" CombustionTemp="1600"><Notes /></Propellant></Grain>
              <MotorNotes />
            </Motor>
            """);
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"2in\" height=\"2in\" viewBox=\"-1 -1 2 2\">" +
            "<circle r=\"0.9\"/><circle cx=\"0.3\" cy=\"-0.3\" r=\"0.2\"/></svg>");
        // Both variables are set before the window is created and shown, and are cleared in the
        // finally block so later windows do not load or import again.
        Environment.SetEnvironmentVariable("PELTETIX_UI_AUTOLOAD", bsx);
        Environment.SetEnvironmentVariable("PELTETIX_UI_IMPORTSVG", svg);
        var window = new MainWindow();
        try
        {
            window.Show();
            // The loop polls up to 250 rounds of 20 ms. The null-conditional is there because
            // grain 1 does not exist until the motor file has loaded.
            for (int i = 0; i < 250 && AppSession.CurrentMotor.GetGrain(1)?.CustomShape == null; i++) await Task.Delay(20);
            Grain g = AppSession.CurrentMotor.GetGrain(1);
            // The import must turn the grain into type 11 while keeping the file's length and
            // diameter, with two contours: the outline and the hole.
            Assert.Equal((11, 3.0, 2.0, 2), (g.GrainType, g.Length, g.Diameter, g.CustomShape.Contours.Length));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELTETIX_UI_AUTOLOAD", null);
            Environment.SetEnvironmentVariable("PELTETIX_UI_IMPORTSVG", null);
            window.Close();
        }
    });

    [Fact]
    public Task DxfSvgAndImageImportsGiveTheSelectedCustomGrainTheirShape() => WithWindow([new Grain { GrainType = 11, Length = 4, Diameter = 3 }], async w =>
    {
        string dir = Directory.CreateTempSubdirectory("grain-imports-").FullName;
        string dxf = Path.Combine(dir, "square.dxf"), svg = Path.Combine(dir, "triangle.svg"), png = Path.Combine(dir, "cross.png");
        // The DXF holds a circle of radius 1.5 and a closed four-vertex polyline, which should
        // give two contours.
        File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\n0\nCIRCLE\n8\n0\n10\n0\n20\n0\n40\n1.5\n" +
            "0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n10\n-0.5\n20\n-0.5\n10\n0.5\n20\n-0.5\n10\n0.5\n20\n0.5\n10\n-0.5\n20\n0.5\n0\nENDSEC\n0\nEOF\n");
        // The SVG holds a circle of radius 1.5 and a closed three-point path.
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"3in\" height=\"3in\" viewBox=\"-1.5 -1.5 3 3\">" +
            "<circle r=\"1.5\"/><path d=\"M 0 -0.7 L 0.6 0.5 L -0.6 0.5 Z\"/></svg>");
        using (var bmp = new SKBitmap(100, 100))
        using (var canvas = new SKCanvas(bmp))
        {
            // The raster is 100 by 100: a white background, a black disc of radius 48 and a white
            // 20 by 60 bar across its middle.
            canvas.Clear(SKColors.White);
            canvas.DrawCircle(50, 50, 48, new SKPaint { Color = SKColors.Black });
            canvas.DrawRect(40, 20, 20, 60, new SKPaint { Color = SKColors.White });
            using var file = File.Create(png);
            bmp.Encode(file, SKEncodedImageFormat.Png, 100);
        }

        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 0;
        // The selected row decides which grain the import writes to.
        await Invoke(w, "ImportDxfShape", dxf);
        Assert.Equal(2, AppSession.CurrentMotor.GetGrain(1).CustomShape.Contours.Length);
        await Invoke(w, "ImportSvgShape", svg);
        CustomGrainShape triangle = AppSession.CurrentMotor.GetGrain(1).CustomShape;
        // Contour 1 is the triangle, with three points.
        Assert.Equal(3, triangle.Contours[1].Points.Length);

        var options = new RasterImportOptionsWindow(png);
        // The dialog task is started before it is filled in and is awaited only after OK, because
        // ShowDialog completes only when the dialog closes.
        Task<RasterImportOptions?> asked = options.ShowDialog<RasterImportOptions?>(w);
        options.FindControl<TextBox>("WidthBox")!.Text = "3";
        Click(options.FindControl<Button>("OkButton")!);
        await Invoke(w, "ImportRasterShape", png, (await asked)!);
        Grain g = AppSession.CurrentMotor.GetGrain(1);
        // The raster import must replace the SVG shape with a new object.
        Assert.NotSame(triangle, g.CustomShape);
        Assert.Equal(2, g.CustomShape.Contours.Length);
        Assert.Null(g.GeometryError);
        Assert.Contains(Decode(Find<Image>(w, "CrossSectionImage").Source).Pixels, p => p == SKColors.White);
    });

    [Fact]
    public Task ARevolvedProfileReviewedInItsWindowIsWrittenToTheSelectedRevolvedGrain() => WithWindow([new Grain { GrainType = 13 }], async w =>
    {
        // The profile is a closed rectangle spanning 0 to 4 axially at radii 0.5 to 1.5, plus a
        // line on the AXIS layer along y = 0.
        string path = Path.Combine(Directory.CreateTempSubdirectory("grain-profile-").FullName, "profile.dxf");
        File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n" +
            "10\n0\n20\n0.5\n10\n4\n20\n0.5\n10\n4\n20\n1.5\n10\n0\n20\n1.5\n" +
            "0\nLINE\n8\nAXIS\n10\n-0.5\n20\n0\n11\n4.5\n21\n0\n0\nENDSEC\n0\nEOF\n");
        Find<DataGrid>(w, "GrainGrid").SelectedIndex = 0;

        var review = new RevolvedProfileImportWindow(DxfImport.LoadProfile(path));
        Task<MeridionalOutline?> reviewed = review.ShowDialog<MeridionalOutline?>(w);
        Click(review.FindControl<Button>("OkButton")!);
        // The reviewed outline is placed in the window's private field and then committed,
        // standing in for the handler step that follows the review dialog.
        typeof(MainWindow).GetField("_editorRevolvedProfile", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(w, await reviewed);
        await Invoke(w, "CommitEditorProfileToSelectedRevolvedGrains");

        Grain g = AppSession.CurrentMotor.GetGrain(1);
        // Length 4 is the rectangle's axial span, Diameter 3 is twice its outer radius of 1.5, and
        // Offset 0.5 is its inner radius.
        Assert.Equal((4.0, 3.0, 0.5), (g.Length, g.Diameter, g.Offset));
        Assert.Null(g.GeometryError);
        Assert.Contains(Decode(Find<Image>(w, "CrossSectionImage").Source).Pixels, p => p == SKColors.White);
    });

    [Fact]
    public Task ChoosingAnotherAxisRefillsTheDistanceFromIt() => WithWindow([], async w =>
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("grain-profile-").FullName, "profile.dxf");
        // A second AXIS line lies at y = 0.25, so the list offers two axes.
        File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n" +
            "10\n0\n20\n0.5\n10\n4\n20\n0.5\n10\n4\n20\n1.5\n10\n0\n20\n1.5\n" +
            "0\nLINE\n8\nAXIS\n10\n-0.5\n20\n0\n11\n4.5\n21\n0\n" +
            "0\nLINE\n8\nAXIS\n10\n-0.2\n20\n0.25\n11\n4.2\n21\n0.25\n0\nENDSEC\n0\nEOF\n");

        var review = new RevolvedProfileImportWindow(DxfImport.LoadProfile(path));
        Task<MeridionalOutline?> reviewed = review.ShowDialog<MeridionalOutline?>(w);
        await Task.Delay(50);
        // Picking the second axis must refill the offset box with that axis's distance.
        review.FindControl<ListBox>("AxisList")!.SelectedIndex = 1;
        await Task.Delay(50);
        Assert.Equal("0.25", review.FindControl<TextBox>("AxisOffsetBox")!.Text);
        Click(review.FindControl<Button>("OkButton")!);

        MeridionalOutline profile = (await reviewed)!;
        // Measured from y = 0.25, the outer radius 1.5 becomes 1.25 (diameter 2.5) and the inner
        // radius 0.5 becomes 0.25.
        Assert.Equal((2.5, 0.25), (profile.Radius * 2, profile.MinRadius));
    });

    [Fact]
    public void ATaperedCoresBurnBackPreviewKeepsItsRimUntilTheWebIsGone()
    {
        // The aft-face ring drawn as a polygon left stray port pixels at the rim that burnt inward.
        var g = new Grain { GrainType = 10, Length = 4, Diameter = 3, CoreDiameter = 1, CoreLength = 3, CoreTipDiameter = 0.6 };
        using var bmp = new SKBitmap(220, 220, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        g.ToBitmap(bmp);
        // Frame 30 of the erosion stands for a partly burnt grain.
        SKBitmap halfway = new BurnEroder().RunErosion(bmp, null, default, true).Frames[30];
        // Every pixel between radii 80 and 105 from the centre must still be black. The centre is
        // 109.5, the middle of pixel indices 0 to 219.
        for (int y = 0; y < 220; y++)
            for (int x = 0; x < 220; x++)
                if (Math.Pow(x - 109.5, 2) + Math.Pow(y - 109.5, 2) > 80 * 80 && Math.Pow(x - 109.5, 2) + Math.Pow(y - 109.5, 2) < 105 * 105)
                    Assert.Equal(SKColors.Black, halfway.GetPixel(x, y));
    }

    [Fact]
    public Task The3DViewRedrawsAtItsNewSizeWhenResized() => WithWindow([Bates(4)], async w =>
    {
        Find<TabControl>(w, "SectionTabs").SelectedItem = Find<TabItem>(w, "View3DTab");
        Border frame = Find<Border>(w, "View3DFrame");
        // Going from 200 to 360 makes the second layout a real size change.
        frame.Height = 200;
        await Task.Delay(50);
        frame.Height = 360;
        await Task.Delay(50);
        BitmapViewport viewport = Viewport(w);
        // The bitmap's pixel height must equal the viewport's height, truncated to whole pixels.
        Assert.Equal((int)viewport.Bounds.Height, viewport.Bitmap!.PixelSize.Height);
    });

    // ---- helpers ----

    private static Grain Bates(double length) => new() { GrainType = 1, Length = length, Diameter = 3, CoreDiameter = 1 };

    /// <summary>
    /// The grain lengths are read in motor order, from 1 to GrainCount, for comparison with the
    /// expected arrays.
    /// </summary>
    private static double[] Lengths() =>
        Enumerable.Range(1, AppSession.CurrentMotor.GrainCount).Select(i => AppSession.CurrentMotor.GetGrain(i).Length).ToArray();

    /// <summary>Runs the body on the main window opened on a new motor holding these grains, with the
    /// agreement accepted and auto-simulation off (it would spend the session's trial runs); the
    /// setting is put back afterwards for the tests that simulate.</summary>
    private static Task WithWindow(Grain[] grains, Func<MainWindow, Task> body) => HeadlessUi.Run(async () =>
    {
        // AutoSimulate is remembered so the finally block can restore it.
        var settings = AppSettings.Load();
        bool autoSimulate = settings.AutoSimulate;
        // Recording acceptance of the current terms and app version lets the window open without
        // asking for the agreement.
        LicenseAcceptanceGate.RecordAcceptance(settings, LicenseTerms.Version, LicenseTerms.Sha256,
            LicenseAcceptanceGate.CurrentAppVersion, DateTime.UtcNow);
        settings.LicenseAgreementReportPending = false;
        // Putting the next version check a week ahead means it is not due during the run.
        settings.NextVersionCheckAt = DateTime.Now.AddDays(7);
        settings.AutoSimulate = false;
        settings.Save();
        // The motor is replaced before the grains are added, so each test starts only with the
        // grains it passed in.
        AppSession.NewMotor();
        foreach (Grain g in grains) AppSession.CurrentMotor.AddGrain(g);
        // A fixed size keeps layout-dependent positions and view sizes the same from run to run.
        var window = new MainWindow { Width = 1400, Height = 1000 };
        try
        {
            window.Show();
            // The pause lets the first layout and render finish before the body runs.
            await Task.Delay(50);
            await body(window);
        }
        finally
        {
            window.Close();
            // Settings are reloaded so that only AutoSimulate is put back and anything else saved
            // during the run is kept.
            settings = AppSettings.Load();
            settings.AutoSimulate = autoSimulate;
            settings.Save();
        }
    });

    /// <summary>
    /// The null-forgiving operator means a wrong name fails later with a NullReferenceException.
    /// </summary>
    private static T Find<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Buttons are matched on their exact string Content, access-key underscore included. First
    /// throws if no button matches.
    /// </summary>
    private static void Click(Window w, string content) =>
        Click(w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content));

    /// <summary>
    /// Raising Click directly runs the handlers without pointer input or hit testing.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Only top-level items of the grid's context menu are searched.
    /// </summary>
    private static MenuItem GridMenu(MainWindow w, string header) =>
        Find<DataGrid>(w, "GrainGrid").ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header as string == header);

    /// <summary>Runs one of the window's own private steps (the part of a handler after its file
    /// picker), awaiting it when it is asynchronous.</summary>
    private static async Task Invoke(MainWindow w, string method, params object[] args)
    {
        // Only private instance methods are looked up, and args must match the method's
        // parameters. A void method returns null and is not awaited.
        object? result = typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, args);
        if (result is Task task) await task;
    }

    private static async Task EditCellAsync(MainWindow w, string column, string text)
    {
        DataGrid grid = Find<DataGrid>(w, "GrainGrid");
        grid.SelectedIndex = 0;
        // The column is chosen by its Tag string, not its header text.
        grid.CurrentColumn = grid.Columns.First(c => c.Tag as string == column);
        Assert.True(grid.BeginEdit());
        await Task.Delay(20);
        ((TextBox)w.FocusManager!.GetFocusedElement()!).Text = text;
        grid.CommitEdit();
        await Task.Delay(50);
    }

    private static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        // The probe gets 100 tries 20 ms apart, about two seconds, before a TimeoutException.
        for (int i = 0; i < 100; i++)
        {
            if (probe() is T found) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Single requires the 3-D pane to hold exactly one viewport among its visual children.
    /// </summary>
    private static BitmapViewport Viewport(MainWindow w) =>
        Find<Grain3DView>(w, "Grain3DPane").GetVisualChildren().OfType<BitmapViewport>().Single();

    /// <summary>
    /// For example, "Core=1 Offset=0.5" becomes {Core: 1, Offset: 0.5}. A repeated key makes
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, double> Pairs(string text) =>
        text.Split(' ').Select(p => p.Split('=')).ToDictionary(p => p[0], p => double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// For example, (230, 120, 40) counts as orange, while (200, 200, 40) fails because red does
    /// not exceed green.
    /// </summary>
    private static bool Orange(SKColor p) => p.Alpha > 0 && p.Red - p.Blue > 60 && p.Red > p.Green;

    private static int Count(SKBitmap bitmap, Func<SKColor, bool> match) => bitmap.Pixels.Count(match);

    private static SKBitmap Render(Control control)
    {
        // The target takes the control's current bounds, truncated to whole pixels.
        using var target = new RenderTargetBitmap(new PixelSize((int)control.Bounds.Width, (int)control.Bounds.Height));
        target.Render(control);
        return Decode(target);
    }

    private static SKBitmap Decode(object? bitmap)
    {
        // The Avalonia bitmap is encoded into memory so SkiaSharp can decode it.
        // RenderTargetBitmap is also a Bitmap, so Render goes through here too.
        using var stream = new MemoryStream();
        ((Bitmap)bitmap!).Save(stream);
        // The stream is rewound because Save leaves its position at the end.
        stream.Position = 0;
        return SKBitmap.Decode(stream);
    }
}
