/*
 * Wraps the settings dictionary for XAML saving; Values is the content property, so its entries
 * sit directly inside the element.
 */
using System.Collections.Generic;
using System.Windows.Markup;

namespace Prirorio.Services.Settings;

[ContentProperty(nameof(Values))]
public class UserSettingsV1
{
    public UserSettingsV1()
    {
        Values = new Dictionary<string, object>();
    }
    public UserSettingsV1(Dictionary<string, object> values)
    {
        Values = values;
    }

    public Dictionary<string, object> Values { get; set; }
}
