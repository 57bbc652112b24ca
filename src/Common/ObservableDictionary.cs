using System.Collections.Generic;

namespace WinKee.Common
{
    /// <summary>
    /// The view model of a basic page: values by name.
    /// </summary>
    public class ObservableDictionary : Dictionary<string, object>
    {
    }
}
