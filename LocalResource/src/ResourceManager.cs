/*
 * Keeps a fixed list of supported interface cultures, each paired with its flag bitmap, and
 * switches the culture that every Resource property reads with. The static constructor builds the
 * list. ChangeCulture picks the matching entry or falls back to Default, sets the shared
 * Resource.Culture, refreshes Provider if one is set, and then raises OnChangeCulture.
 */
using System.Collections.Generic;
using System.Resources;
using System.Globalization;

namespace LocalResource
{
    public class ResourceManager
    {
        public class LocalResourceItem
        {
            public CultureInfo Culture
            {
                get;
                private set;
            }

            public string EnglishName
            {
                get
                {
                    return Culture.EnglishName;
                }
            }

            public string DisplayName
            {
                get
                {
                    return Culture.DisplayName;
                }
            }

            System.Drawing.Bitmap flg;
            public System.Drawing.Bitmap FlagImage
            {
                get
                {
                    return flg;
                }
            }

            public LocalResourceItem(CultureInfo culture)
            {
                Culture = culture;

                // The shared Resource.Culture is set first so that Flag is read for this item's
                // culture; as a side effect it stays at the last item's culture until
                // ChangeCulture runs.
                Resource.Culture = culture;
                flg = Resource.Flag;

            }
          
        }
        
        private static readonly List<LocalResourceItem> items = new List<LocalResourceItem>();

        public static readonly string Default = "en-US";
    

        static ResourceManager()
        {
            // Order matters: each item overwrites Resource.Culture, so en-US is the current
            // culture after this constructor.
            items.Add(new LocalResourceItem(CultureInfo.GetCultureInfo("ja-JP")));
            items.Add(new LocalResourceItem(CultureInfo.GetCultureInfo("en-US")));
        }


        public static IList<LocalResourceItem> LocalResourcesItems
        {
            get
            {
                return items;
            }
        }

        public static LocalResourceItem SelectedLocalResourceItem = null;


        public Resource Instance()
        {
            return new Resource();
        }


        public static System.Windows.Data.ObjectDataProvider Provider
        {
            get;
            set;
        }

        public delegate void CultureChangeHandler(CultureInfo culture);
        public static CultureChangeHandler OnChangeCulture  = null;
        
        public static void ChangeCulture(CultureInfo culture)
        {
            LocalResourceItem selected = null;
            foreach(LocalResourceItem item in items)
            {
                if (item.Culture.Equals(culture))
                {
                    selected = item;
                    break;
                }
            }
            // A culture without resources of its own gets the default language.
            if (selected == null)
            {
                // Default must match an entry's Name, or Find returns null and the next line
                // fails; en-US is listed above.
                selected = items.Find(item => item.Culture.Name == Default);
            }
            SelectedLocalResourceItem = selected;
            Resource.Culture = SelectedLocalResourceItem.Culture;
            
            
            if (Provider != null)
            {
                // Re-queries the provider so bindings read the Resource strings in the new
                // culture.
                Provider.Refresh();
            }

            
            if (OnChangeCulture!=null)
            {
                // Runs last, so handlers already see the new culture.
                OnChangeCulture(Resource.Culture);
            }
        }

    }
}
