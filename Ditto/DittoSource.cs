/*
 * Bindable list item for something that can be shared: a display, an extended desktop, an
 * application window, or a YouTube media entry. Setters raise change notifications through the
 * base NotifyPropertyChanged. Setting APApplicationObject also notifies the app-derived properties
 * that read it, and setting Name also notifies FullName. The static Convert methods build
 * ObservableCollections from Zaltefen app and display lists or from recent-link dictionaries.
 * GetExtendedDesktopSource returns a fixed 1920 x 1080 entry. SelectedSource is a process-wide
 * static slot that starts as null.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;

namespace Ditto
{
    public class DittoSource : ZaltefenWPFObjects.ZaltefenBaseClass
    {
        public enum SourceTypes
        {
            Unknown,
            Display,
            ExtendedDesktop,
            App,
            AudioOnly,
            Media
        }

        public static DittoSource? SelectedSource = null;

        private Zaltefen.APApplication _APApplicationObject;
        public Zaltefen.APApplication APApplicationObject 
        {
            get { return _APApplicationObject; }
            set
            {
                // The listed properties compute their values from _APApplicationObject, so they
                // are announced as changed together with it.
                _APApplicationObject = value;
                NotifyPropertyChanged("APApplicationObject");
                NotifyPropertyChanged("ApplicationChildren");
                NotifyPropertyChanged("ApplicationHwnd");
                NotifyPropertyChanged("ApplicationIcon");
                NotifyPropertyChanged("ApplicationProcessId");
                NotifyPropertyChanged("ApplicationShowWindowName");
                NotifyPropertyChanged("ApplicationWindowName");
                NotifyPropertyChanged("FullName");
            }
        }

        public List<Zaltefen.APApplication>? ApplicationChildren
        {
            get
            {
                // Null when no application object is attached.
                if (_APApplicationObject != null)
                    return _APApplicationObject.Children;
                else
                    return null;
            }
        }

        public bool ApplicationHasChildWindows
        {
            get {
                // True only when the child list exists and has at least one entry.
                if (ApplicationChildren != null && ApplicationChildren.Count > 0) {
                    return true;
                }
                else
                    return false;
            }
        }

        public ImageSource? ApplicationHasChildWindowsIndicatorImageSource
        {
            get
            {
                if (!ApplicationHasChildWindows)
                    return null;
                // The chevron image is looked up through App for the current product variant.
                // Without child windows the property returns null.
                return App.GetProductVariantImageSource("arrow-chevron-large.png");
            }
        }

        public IntPtr ApplicationHwnd
        {
            get {
                // IntPtr.Zero stands for "no application" here.
                if (_APApplicationObject != null)
                    return (IntPtr)_APApplicationObject.HwndPointer;
                else
                    return IntPtr.Zero;
            }
        }

        public System.Drawing.Icon? ApplicationIcon
        {
            get {
                if (APApplicationObject != null)
                {
                    // A zero icon pointer is treated as having no icon. Each get wraps the handle
                    // in a new Icon object through Icon.FromHandle.
                    if (((IntPtr)APApplicationObject.IconPointer).ToInt64() != 0)
                        return System.Drawing.Icon.FromHandle((IntPtr)APApplicationObject.IconPointer);
                }
                return null;
            }
        }

        public ImageSource? ApplicationIconSource
        {
            get
            {
                // ApplicationIcon is evaluated again below, which builds another Icon wrapper for
                // the same handle.
                if (ApplicationIcon == null)
                {
                    return null;
                }
                else
                {
                    try
                    {
                        // Converts the native icon handle into a WPF BitmapSource at the icon's
                        // own size. Any exception during conversion makes the property return
                        // null.
                        return Imaging.CreateBitmapSourceFromHIcon(
                        ApplicationIcon.Handle,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    }
                    catch(Exception)
                    {
                        return null;
                    }
                }
            }
        }

        public int ApplicationProcessId
        {
            get {
                // -1 is returned when no application is attached.
                if (_APApplicationObject != null)
                    return _APApplicationObject.ProcessID;
                else
                    return -1;
            }
        }

        public string? ApplicationWindowName
        {
            get {
                if (_APApplicationObject != null)
                    return _APApplicationObject.WindowName;
                else
                    return null;
            }
        }

        private Zaltefen.APDisplay _APDisplayObject;
        public Zaltefen.APDisplay APDisplayObject 
        { 
            get { return _APDisplayObject; }
            set {
                _APDisplayObject = value;
                NotifyPropertyChanged("APDisplayObject");
            }
        }

        private int _DisplayIndex;
        public int DisplayIndex
        {
            get { return _DisplayIndex; }
            set {
                _DisplayIndex = value;
                NotifyPropertyChanged("DisplayIndex");
            }
        }

        private Double _DisplayResWidth;
        public Double DisplayResWidth
        {
            get { return _DisplayResWidth; }
            set
            {
                _DisplayResWidth = value;
                NotifyPropertyChanged("DisplayResWidth");
            }
        }

        private Double _DisplayResHeight;
        public Double DisplayResHeight
        {
            get { return _DisplayResHeight; }
            set
            {
                _DisplayResHeight = value;
                NotifyPropertyChanged("DisplayResHeight");
            }
        }

        private string _url = "";
        public string url
        {
            get { return _url; }
            set
            {
                _url = value;
            }
        }

        private string _Name = "";
        /// <summary>
        /// These flags mark the synthetic "Share YouTube Video" and "Clear Recent Videos" entries
        /// that ConvertRecentYouTubeLinksToSources creates.
        /// </summary>
        public bool IsNewYouTubeUrlButton = false;
        public bool IsClearRecentYouTubeUrlButton = false;

        public string FullName
        {
            get
            {
                // Display example: DisplayIndex 0 at 1920 x 1080 gives the localized word for
                // "Display" followed by " 1 (1920 x 1080)". App example: Name "Notepad" with
                // window "a.txt" gives "Notepad - a.txt". Every other type returns Name unchanged.
                switch (SourceType)
                {
                    case SourceTypes.Display:
                        // DisplayIndex is zero-based, so 1 is added for display. The doubles are
                        // formatted with the current culture.
                        return Ditto.App.GetLanguageString("Display") + " " + (DisplayIndex + 1).ToString() + " (" + DisplayResWidth.ToString() + " x " + DisplayResHeight.ToString() + ")";
                    case SourceTypes.App:
                        // An app with no window name shows only its Name.
                        if (!string.IsNullOrEmpty(ApplicationWindowName))
                        {
                            return Name + " - " + ApplicationWindowName;
                        }
                        else
                            return Name;
                    case SourceTypes.Media:
                        return Name;
                    default:
                        return Name;
                }
            }
        }

        private bool _IsSelected = false;
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public string Name
        {
            get { return _Name; }
            set
            {
                _Name = value;
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("FullName");
            }
        }

        private SourceTypes _SouceType = SourceTypes.Unknown;
        public SourceTypes SourceType
        {
            get { return _SouceType; }
            set
            {
                _SouceType = value;
                NotifyPropertyChanged("SourceType");
            }
        }

        /// <summary>
        /// Returns null, not an empty collection, when apps is null or empty. Otherwise apps are
        /// ordered by their raw Name, the current process is skipped, and one App source is added
        /// per remaining app.
        /// </summary>
        internal static ObservableCollection<DittoSource> ConvertAppsToSources(List<Zaltefen.APApplication> apps, bool preventDuplicateNames)
        {
            ObservableCollection<DittoSource>? sources = null;
            if (apps != null && apps.Count > 0)
            {
                Dictionary<string, DittoSource> dictionary = new Dictionary<string, DittoSource>();
                sources = new ObservableCollection<DittoSource>();
                var sortedAppsList = apps.OrderBy(f => f.Name).ToList();
                foreach (var app in sortedAppsList)
                {
                    // Leaves the running process's own windows out of the list.
                    if (app.ProcessID != App.ThisProcessId)
                    {
                        DittoSource source = new DittoSource();
                        source.SourceType = SourceTypes.App;
                        source.APApplicationObject = app;
                        // Sets the field directly, so no Name or FullName notification fires while
                        // the item is being built. The name is converted and trimmed.
                        source._Name = ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(app.Name).Trim();
                        // Tracks names case-insensitively through upper-cased keys. For example,
                        // if the first Notepad is keyed "NOTEPAD" and a second Notepad arrives,
                        // the first is removed and re-keyed by its FullName, such as "NOTEPAD -
                        // A.TXT". "(pid)" is appended if that key is already taken. Because
                        // "NOTEPAD" is then free, the second Notepad takes the plain key.
                        if (preventDuplicateNames)
                        {
                            if (dictionary.ContainsKey(source._Name.ToUpperInvariant()))
                            {
                                DittoSource tempDuplicateSource = dictionary[source._Name.ToUpperInvariant()];
                                dictionary.Remove(source._Name.ToUpperInvariant());
                                if (dictionary.ContainsKey(tempDuplicateSource.FullName.ToUpperInvariant()))
                                {
                                    dictionary.Add(tempDuplicateSource.FullName.ToUpperInvariant() + "(" + tempDuplicateSource.ApplicationProcessId.ToString() + ")", tempDuplicateSource);
                                }
                                else
                                {
                                    dictionary.Add(tempDuplicateSource.FullName.ToUpperInvariant(), tempDuplicateSource);
                                }
                            }
                            // This is true only if the earlier entry was re-keyed back under the
                            // same plain name, in which case the new source uses its FullName, or
                            // FullName plus "(pid)".
                            if (dictionary.ContainsKey(source._Name.ToUpperInvariant()))
                            {
                                if (dictionary.ContainsKey(source.FullName.ToUpperInvariant()))
                                {
                                    dictionary.Add(source.FullName.ToUpperInvariant() + "(" + source.ApplicationProcessId.ToString() + ")", source);
                                }
                                else
                                {
                                    dictionary.Add(source.FullName.ToUpperInvariant(), source);
                                }
                            }
                            else
                            {
                                dictionary.Add(source._Name.ToUpperInvariant(), source);
                            }
                        }
                        // Every app except this process is added to the result, whatever happened
                        // in the name-key bookkeeping above.
                        sources.Add(source);
                    }
                }
            }
            return sources;
        }

        internal static ObservableCollection<DittoSource> ConvertDisplaysToSources(List<Zaltefen.APDisplay> displays)
        {
            ObservableCollection<DittoSource> sources = new ObservableCollection<DittoSource>();
            // Each display becomes one Display source, taking its index, name and resolution from
            // the APDisplay object.
            foreach (var display in displays)
            {
                DittoSource source = new DittoSource();
                source.APDisplayObject = display;
                source.SourceType = SourceTypes.Display;
                source.DisplayIndex = display.DisplayIndex;
                source.Name = display.Name;
                source.DisplayResWidth = display.ResolutionWidth;
                source.DisplayResHeight = display.ResolutionHeight;
                sources.Add(source);
            }
            return sources;
        }

        /// <summary>
        /// Example: recents [{title:"A", url:"u1"}, {url:"u2"}, {title:"B"}] gives "Share YouTube
        /// Video", "A", "u2", "Clear Recent Videos". The entry without a url is skipped, and the
        /// one without a title uses its url as its name.
        /// </summary>
        internal static ObservableCollection<DittoSource> ConvertRecentYouTubeLinksToSources(List<Dictionary<string, string>>? recents)
        {
            ObservableCollection<DittoSource> sources = new ObservableCollection<DittoSource>();

            // The "Share YouTube Video" entry always comes first, even when recents is null.
            DittoSource source = new DittoSource();
            source.SourceType = SourceTypes.Media;
            source.Name = "Share YouTube Video";
            source.IsNewYouTubeUrlButton = true;
            sources.Add(source);

            if (recents == null)
                return sources;

            foreach (var item in recents)
            {
                string nameString = "";
                if(!item.TryGetValue("title", out nameString))
                { 
                    // Null marks a missing title so the url can be used as the name below.
                    nameString = null; 
                }

                string valueString = "";
                // Entries without a "url" key produce no source.
                if (item.TryGetValue("url", out valueString))
                {
                    if (nameString == null)
                        nameString = valueString;

                    source = new DittoSource();
                    source.SourceType = SourceTypes.Media;
                    source.Name = nameString; 
                    source.url = valueString;
                    sources.Add(source);
                }
            }

            // Depends on the number of dictionaries in recents, not on how many sources were
            // added, so the clear entry appears even when no item had a url.
            if (recents.Count() > 0)
            {
                source = new DittoSource();
                source.SourceType = SourceTypes.Media;
                source.Name = "Clear Recent Videos";
                source.IsClearRecentYouTubeUrlButton = true;
                sources.Add(source);
            }

            return sources;
        }

        internal static DittoSource GetExtendedDesktopSource()
        {
            // FullName has no ExtendedDesktop case, so it returns this Name text as written.
            return new DittoSource() { SourceType = SourceTypes.ExtendedDesktop, DisplayIndex = 0, Name = "Extend Desktop (1920 x 1080)", DisplayResWidth = 1920f, DisplayResHeight = 1080f };
        }
    }
}
