/*
 * Stores the filer display and behavior options, binary-serialized to FilerOption.bin, and pushes
 * them onto the open file panes. Apply walks every filer form of the main window and copies each
 * setting to both its left and right filer, rebuilding the columns and calling RefreshList last.
 * Refresh goes the other way, reading column order, widths, splitter position and orientation back
 * from the active filer so a following Save records the current layout. Reload reads the file and
 * then applies it, and MakeCloneObject deepens the shallow copy for the sort comparer and the back
 * color.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;

using Ralvovel.Utilities;
using Ralvovel.Forms;
using Ralvovel.Controls;

namespace Ralvovel
{
    [Serializable, XmlRoot(ElementName = "root")]
    public class ConfigFilerOption : ConfigBase, IReloadable, IRefreshable
    {
        public override string Name
        {
            get { return Resource.Language.Get("FilerOption"); }
        }

        /// <summary>
        /// Does nothing while the main window does not exist; otherwise both panes of each form
        /// receive the same values.
        /// </summary>
        public override void Apply()
        {
            if(Application.MainForm != null)
            {
                foreach(var form in Application.MainForm.FilerForms)
                {
                    form.LeftFiler.AutoFitColumn = autoFitColumn;
                    form.RightFiler.AutoFitColumn = autoFitColumn;
                    form.LeftFiler.AutoFitColumnIndex = autoFitColumnIndex;
                    form.RightFiler.AutoFitColumnIndex = autoFitColumnIndex;

                    form.LeftFiler.CheckBoxes = useCheckBoxes;
                    form.RightFiler.CheckBoxes = useCheckBoxes;

                    form.LeftFiler.ShowIcon = showIcon;
                    form.RightFiler.ShowIcon = showIcon;
                    form.LeftFiler.UseSimpleIcon = useSimpleIcon;
                    form.RightFiler.UseSimpleIcon = useSimpleIcon;

                    form.LeftFiler.View = viewStyle;
                    form.RightFiler.View = viewStyle;

                    form.LeftFiler.ShowAutoRefreshMessage = showAutoRefreshMessage;
                    form.RightFiler.ShowAutoRefreshMessage = showAutoRefreshMessage;

                    form.LeftFiler.ShowDiskUsageGraph = showDiskUsageGraph;
                    form.RightFiler.ShowDiskUsageGraph = showDiskUsageGraph;

                    form.LeftFiler.LimitHistoryCount = historyCount;
                    form.RightFiler.LimitHistoryCount = historyCount;

                    // The stored value counts 4 KB blocks: the default 1 gives a 4096-byte buffer,
                    // and 2 gives 8192.
                    form.LeftFiler.WatcherBufferSize = 4 * 1024 * watcherBufferSize;
                    form.RightFiler.WatcherBufferSize = 4 * 1024 * watcherBufferSize;

                    form.LeftFiler.LoopList = loopList;
                    form.RightFiler.LoopList = loopList;

                    form.LeftFiler.Grouping = grouping;
                    form.RightFiler.Grouping = grouping;

                    form.LeftFiler.GridLines = form.RightFiler.GridLines = showGridLines;
                    form.LeftFiler.FullRowSelect = form.RightFiler.FullRowSelect = fullRowSelect;
                    form.LeftFiler.ShowItemToolTips = form.RightFiler.ShowItemToolTips = showItemToolTips;

                    // With no configured font the filers fall back to the system message box font,
                    // so clearing FilerFont restores the default look on the next Apply.
                    if(filerFont != null)
                    {
                        form.LeftFiler.Font = form.RightFiler.Font = filerFont.GetFont();
                    }
                    else
                    {
                        form.LeftFiler.Font = form.RightFiler.Font = SystemFonts.MessageBoxFont;
                    }

                    // This value is read from the ApplicationConfig.FilerOption instance, not from
                    // this object's own useInplaceEdit field.
                    form.LeftFiler.UseInplaceEdit = 
                        form.RightFiler.UseInplaceEdit = ApplicationConfig.FilerOption.UseInplaceEdit;

                    // A background image path takes precedence over BackColor: the color is
                    // cleared to Color.Empty, and BackColor is not consulted until the path is
                    // emptied.
                    if(!string.IsNullOrEmpty(backgroundImage))
                    {
                        try
                        {
                            form.LeftFiler.BackColor = Color.Empty;
                            form.RightFiler.BackColor = Color.Empty;

                            // The file is read fully into memory before decoding, and the single
                            // Image object created is shared by both filers.
                            var fs = new MemoryStream(File.ReadAllBytes(backgroundImage));
                            var image = Image.FromStream(fs);

                            form.LeftFiler.BackgroundImage = image;
                            form.RightFiler.BackgroundImage = image;
                        }
                        catch(Exception)
                        {
                            // Any failure, such as a missing file or bytes that are not an image,
                            // leaves both filers with no image and the Color.Empty background set
                            // above; no error is shown.
                            form.LeftFiler.BackgroundImage = null;
                            form.RightFiler.BackgroundImage = null;
                        }

                        // Tiling is set even when loading failed, because these lines lie outside
                        // the try block.
                        form.LeftFiler.BackgroundImageTiled = backgroundImageTiled;
                        form.RightFiler.BackgroundImageTiled = backgroundImageTiled;
                    }
                    else
                    {
                        // Without an image, a null BackColor means the system window color; the
                        // image is cleared in both cases so that switching from an image to a
                        // color takes effect.
                        if(backColor != null)
                        {
                            form.LeftFiler.BackColor = backColor.GetColor();
                            form.RightFiler.BackColor = backColor.GetColor();
                        }
                        else
                        {
                            form.LeftFiler.BackColor = SystemColors.Window;
                            form.RightFiler.BackColor = SystemColors.Window;
                        }

                        form.LeftFiler.BackgroundImage = null;
                        form.RightFiler.BackgroundImage = null;
                    }

                    // Splitter settings belong to the form rather than to either pane, so they go
                    // to the DoubleWindowFiler that holds both.
                    form.DoubleWindowFiler.Orientation = orientation;
                    form.DoubleWindowFiler.SplitterDistancePercentage = splitterDistancePercentage;
                    form.DoubleWindowFiler.ToggleSplitterDistance = toggleSplitterDistance;

                    // Columns are cleared and rebuilt from columnOrder on every Apply, so the
                    // stored order array, not the current headers, decides what is shown.
                    form.LeftFiler.Columns.Clear();
                    form.RightFiler.Columns.Clear();

                    // When there are more columns than widths, the widths array is grown and the
                    // new slots get 100. Example: 5 columns and widths {120, 80, 90} become {120,
                    // 80, 90, 100, 100}. The field itself is replaced, so the padding happens on
                    // the first form only, and widths beyond the column count are ignored by the
                    // loop below.
                    if(columnOrder.Length > columnWidths.Length)
                    {
                        int tmp = columnWidths.Length;
                        Array.Resize(ref columnWidths, columnOrder.Length);

                        for(int i = tmp; i < columnOrder.Length; i++)
                        {
                            columnWidths[i] = 100;
                        }
                    }

                    for(int i = 0; i < columnOrder.Length; i++)
                    {
                        form.LeftFiler.AddColumn(columnOrder[i], columnWidths[i]);
                        form.RightFiler.AddColumn(columnOrder[i], columnWidths[i]);
                    }

                    // RefreshList runs after every property and column is set so the listing
                    // reflects the final settings.
                    form.LeftFiler.RefreshList();
                    form.RightFiler.RefreshList();
                }
            }
        }

        public override void Load()
        {
            // The deserialized options are handed to the one-argument Apply; pushing values onto
            // the open filers is left to the parameterless Apply, which Reload calls next.
            Apply(BinarySerializer.Load<ConfigFilerOption>(
                StringEx.JoinPath(Resource.Path.ConfigDirectory, "FilerOption.bin")));
        }

        public override void Save()
        {
            BinarySerializer.Save(this, StringEx.JoinPath(Resource.Path.ConfigDirectory, "FilerOption.bin"));
        }

        public void Reload()
        {
            // Order matters: Load replaces the values first, then Apply pushes them to the
            // windows.
            Load();
            Apply();
        }

        public void Refresh()
        {
            // Only the active filer is read; its columns become the template for every filer on
            // the next Apply.
            var filer = Application.MainForm.ActiveFiler;

            if(filer != null)
            {
                var headers = filer.Columns;
                columnWidths = new int[headers.Count];
                columnOrder = new Column[headers.Count];

                // Both arrays are sized by header count and filled through ColumnHeaderOrder, so
                // slot i takes the header at order[i], whose Tag must hold its Column. Example:
                // headers Name, Size, Date with order {1, 0, 2} give columnOrder Size, Name, Date
                // and the matching widths.
                int[] order = filer.ColumnHeaderOrder;

                for(int i = 0; i < order.Length; i++)
                {
                    columnWidths[i] = headers[order[i]].Width;
                    columnOrder[i] = (Column)headers[order[i]].Tag;
                }

                var dw = DoubleWindowFiler.GetDoubleWindowFiler(filer);

                // The splitter percentage is taken only when the main window is not minimized,
                // while orientation is copied in either state.
                if(Application.MainForm.WindowState != System.Windows.Forms.FormWindowState.Minimized)
                {
                    splitterDistancePercentage = dw.SplitterDistancePercentage;
                }

                orientation = dw.Orientation;
            }
        }

        /// <summary>
        /// MemberwiseClone copies references, so DefaultSortType and BackColor are cloned
        /// separately and the copy can be edited without touching this instance; columnWidths,
        /// columnOrder and FilerFont stay shared with the original.
        /// </summary>
        protected override object MakeCloneObject()
        {
            var obj = (ConfigFilerOption)MemberwiseClone();

            if(DefaultSortType != null)
            {
                obj.DefaultSortType = (Ralvovel.IO.FileInfoComparer)DefaultSortType.Clone();
            }

            if(BackColor != null)
            {
                obj.BackColor = (ConfigColor)BackColor.Clone();
            }

            return obj;
        }

        /// <summary>
        /// Written by Refresh from the active filer and read by Apply, which may swap in a longer
        /// padded array when columns outnumber widths.
        /// </summary>
        [Description("ColumnWidthsDescription"), Category("ViewCategory")]
        public int[] ColumnWidths
        {
            get { return columnWidths; }
            set { columnWidths = value; }
        }

        [Description("ColumnOrderDescription"), Category("ViewCategory")]
        public Column[] ColumnOrder
        {
            get { return columnOrder; }
            set { columnOrder = value; }
        }

        [Description("DefaultSortTypeDescription"), Category("ViewCategory")]
        [Editor(typeof(SortTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public Ralvovel.IO.FileInfoComparer DefaultSortType
        {
            get { return defaultSortType; }
            set { defaultSortType = value; }
        }

        /// <summary>
        /// DefaultValue only tells the property grid which value counts as unchanged; the field
        /// initializers below set the real starting values, so both must be changed together.
        /// </summary>
        [Description("ViewStyleDescription"), Category("ViewCategory"), DefaultValue(View.Details)]
        public View ViewStyle
        {
            get { return viewStyle; }
            set { viewStyle = value; }
        }

        [Description("UseLogDiskWhenGoUpDescription"), Category("ActionCategory"), DefaultValue(true)]
        public bool UseLogDiskWhenGoUp
        {
            get { return useLogDiskWhenGoUp; }
            set { useLogDiskWhenGoUp = value; }
        }

        [Description("ShowAutoRefreshMessageDescription"), Category("ViewCategory"), DefaultValue(false)]
        public bool ShowAutoRefreshMessage
        {
            get { return showAutoRefreshMessage; }
            set { showAutoRefreshMessage = value; }
        }

        [Description("UseInplaceEditDescription"), Category("ActionCategory"), DefaultValue(true)]
        public bool UseInplaceEdit
        {
            get { return useInplaceEdit; }
            set { useInplaceEdit = value; }
        }

        [Description("ShowIconDescription"), Category("ViewCategory"), DefaultValue(true)]
        public bool ShowIcon
        {
            get { return showIcon; }
            set { showIcon = value; }
        }

        [Description("UseSimpleIconDescription"), Category("ViewCategory"), DefaultValue(false)]
        public bool UseSimpleIcon
        {
            get { return useSimpleIcon; }
            set { useSimpleIcon = value; }
        }

        [Description("UseMigemoSearchLengthDescription"), Category("SearchCategory"), DefaultValue(2)]
        public int UseMigemoSearchLength
        {
            get { return useMigemoSearchLength; }
            set { useMigemoSearchLength = value; }
        }

        [Description("UseCheckBoxesDescription"), Category("ViewCategory"), DefaultValue(true)]
        public bool UseCheckBoxes
        {
            get { return useCheckBoxes; }
            set { useCheckBoxes = value; }
        }

        /// <summary>
        /// Null means no custom color; Apply then uses the system window color, unless a background
        /// image is set.
        /// </summary>
        [Description("BackColorDescription"), Category("AppearanceCategory")]
        [Editor(typeof(ConfigColorTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(ConfigColorConverter)), DefaultValue(null)]
        public ConfigColor BackColor
        {
            get { return backColor; }
            set { backColor = value; }
        }

        /// <summary>
        /// A non-empty path here overrides BackColor in Apply; an unreadable file leaves the filers
        /// with no image at all.
        /// </summary>
        [Description("BackgroundImageDescription"), Category("AppearanceCategory"), DefaultValue(null)]
        [Editor(typeof(System.Windows.Forms.Design.FileNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string BackgroundImage
        {
            get { return backgroundImage; }
            set { backgroundImage = value; }
        }

        [Description("BackgroundImageTiledDescription"), Category("AppearanceCategory"), DefaultValue(true)]
        public bool BackgroundImageTiled
        {
            get { return backgroundImageTiled; }
            set { backgroundImageTiled = value; }
        }

        [Description("AutoFitColumnDescription"), Category("ViewCategory"), DefaultValue(false)]
        public bool AutoFitColumn
        {
            get { return autoFitColumn; }
            set { autoFitColumn = value; }
        }

        /// <summary>
        /// Given in percent, default 50; Refresh overwrites it from the live splitter except while
        /// the main window is minimized.
        /// </summary>
        [Description("SplitterDistancePercentageDescription"), Category("ViewCategory"), DefaultValue(50)]
        public int SplitterDistancePercentage
        {
            get { return splitterDistancePercentage; }
            set { splitterDistancePercentage = value; }
        }

        [Description("OrientationDescription"), Category("ViewCategory"), DefaultValue(System.Windows.Forms.Orientation.Vertical)]
        public System.Windows.Forms.Orientation Orientation
        {
            get { return orientation; }
            set { orientation = value; }
        }

        [Description("ToggleSplitterDistanceDiscription"), Category("ViewCategory"), DefaultValue(false)]
        public bool ToggleSplitterDistance
        {
            get { return toggleSplitterDistance; }
            set { toggleSplitterDistance = value; }
        }

        [Description("FileSizeScaleDiscription"), Category("ViewCategory"), DefaultValue(FileSizeScale.Dynamic)]
        public FileSizeScale FileSizeScale
        {
            get { return fileSizeScale; }
            set { fileSizeScale = value; }
        }

        [Description("HistoryCountDiscription"), Category("SystemCategory"), DefaultValue(32)]
        public int HistoryCount
        {
            get { return historyCount; }
            // Values below 1 throw ArgumentOutOfRangeException and leave the old count in place,
            // so 1 is the smallest accepted; Apply hands the count to both filers as
            // LimitHistoryCount.
            set
            {
                if(value < 1)
                {
                    throw new ArgumentOutOfRangeException();
                }

                historyCount = value;
            }
        }

        [Description("ReuseHistoryCountDiscription"), Category("SystemCategory"), DefaultValue(0)]
        public int ReuseHistoryCount
        {
            get { return reuseHistoryCount; }
            set { reuseHistoryCount = value; }
        }

        /// <summary>
        /// Passed unchanged to both filers together with AutoFitColumn; it starts at -1.
        /// </summary>
        [Description("AutoFitColumnIndexDescription"), Category("ViewCategory"), DefaultValue(-1)]
        public int AutoFitColumnIndex
        {
            get { return autoFitColumnIndex; }
            set { autoFitColumnIndex = value; }
        }

        [Description("ShowDiskUsageGraphDescription"), Category("ViewCategory"), DefaultValue(true)]
        public bool ShowDiskUsageGraph
        {
            get { return showDiskUsageGraph; }
            set { showDiskUsageGraph = value; }
        }

        [Description("FilerFontDescription"), Category("AppearanceCategory")]
        [Editor(typeof(ConfigFontTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter(typeof(ConfigFontConverter)), DefaultValue(null)]
        public ConfigFont FilerFont
        {
            get { return filerFont; }
            set { filerFont = value; }
        }

        [Description("LoopListDescription"), Category("ViewCategory"), DefaultValue(false)]
        public bool LoopList
        {
            get { return loopList; }
            set { loopList = value; }
        }

        [Description("GroupingDescription"), Category("ViewCategory"), DefaultValue(FileGrouping.None)]
        public FileGrouping Grouping
        {
            get { return grouping; }
            set { grouping = value; }
        }

        /// <summary>
        /// Counted in 4 KB units, which Apply multiplies by 4 * 1024; unlike most options it
        /// carries no Description attribute.
        /// </summary>
        [Category("SystemCategory"), DefaultValue(1)]
        public int WatcherBufferSize
        {
            get { return watcherBufferSize; }
            set { watcherBufferSize = value; }
        }

        [Description("ByteScalePrefixDescription"), Category("ViewCategory"), DefaultValue(ByteScalePrefix.Binary)]
        public ByteScalePrefix ByteScalePrefix
        {
            get { return byteScalePrefix; }
            set { byteScalePrefix = value; }
        }

        [Description("ShowItemToolTipsDescription"), Category("ViewCategory"), DefaultValue(true)]
        public bool ShowItemToolTips
        {
            get { return showItemToolTips; }
            set { showItemToolTips = value; }
        }

        [Description("ShowGridLinesDescription"), Category("ViewCategory"), DefaultValue(true)]
        public bool ShowGridLines
        {
            get { return showGridLines; }
            set { showGridLines = value; }
        }

        [Description("FullRowSelectDescription"), Category("ViewCategory"), DefaultValue(true)]
        public bool FullRowSelect
        {
            get { return fullRowSelect; }
            set { fullRowSelect = value; }
        }

        /// <summary>
        /// Column order and widths are matched by index; by default five columns, each 100 wide.
        /// </summary>
        private int[] columnWidths = new int[] { 100, 100, 100, 100, 100 };
        private Column[] columnOrder = new Column[] {
                Column.FileName, Column.Size,
                Column.Modified, Column.Created, Column.Attribute
        };

        private Ralvovel.IO.FileInfoComparer defaultSortType = new Ralvovel.IO.FileInfoComparer();
        private View viewStyle = View.Details;
        private bool useLogDiskWhenGoUp = true;
        private bool showAutoRefreshMessage;
        private bool useInplaceEdit = true;
        private bool showIcon = true;
        private bool useSimpleIcon;
        private int useMigemoSearchLength = 2;
        private bool useCheckBoxes = true;
        private ConfigColor backColor;
        private string backgroundImage;
        private bool backgroundImageTiled = true;
        private bool autoFitColumn;
        private int splitterDistancePercentage = 50;
        private System.Windows.Forms.Orientation orientation = System.Windows.Forms.Orientation.Vertical;
        private bool toggleSplitterDistance;
        private FileSizeScale fileSizeScale;
        private int historyCount = 32;
        private int reuseHistoryCount;
        private int autoFitColumnIndex = -1;
        private bool showDiskUsageGraph = true;
        private ConfigFont filerFont;
        private bool loopList;
        private FileGrouping grouping;
        private int watcherBufferSize = 1;
        private ByteScalePrefix byteScalePrefix = ByteScalePrefix.Binary;
        private bool showItemToolTips = true;
        private bool showGridLines = true;
        private bool fullRowSelect = true;
    }
}
