/*
 * Shows a product version on a label and a list of versions in a tooltip. Callers pass a
 * product-to-version dictionary and an environment name; each change rebuilds both texts, and a
 * null dictionary hides the label. The label shows only primaryProduct's version, while the
 * tooltip shows one formatted line per included product, joined with <br>, with the primary
 * product's version tagged with the environment when one is set and the companion product's
 * version replaced by Application.version.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Components.Tooltips;

namespace Elrelio.Client.UI.Controllers
{
public class VersionInfoController : MonoBehaviour
{
    [Header("Options")]
    [Tooltip("Product name to display the version of")]
    [SerializeField]
    private string primaryProduct;

    [Tooltip("List of product names to include in the text tooltip. Include a * if all products should be included")]
    [SerializeField]
    private string[] tooltipIncludedProducts;
    
    [Tooltip("Name of the companion product, used to override its version with Application.version instead. Empty if it shouldn't be overridden")]
    [SerializeField]
    private string overrideCompanionProduct;
    
    [Tooltip("Format string for each version line - {0} is product name, {1} is version number")]
    [SerializeField]
    private string versionFormatString;

    [Header("References")]
    [SerializeField]
    private TMP_Text versionText;
    [SerializeField]
    private Tooltip tooltip;
    
    private bool hasUpdated;
    private Dictionary<string, string> versionInfo;
    private string envString;

    public void UpdateVersionInfo(Dictionary<string, string> versionInfo)
    {
        this.versionInfo = versionInfo;
        RefreshText();
    }

    public void ClearVersionInfo()
    {
        UpdateVersionInfo(null);
    }
    
    public void UpdateEnvironment(string envString)
    {
        this.envString = envString;
        RefreshText();
    }

    private void RefreshText()
    {
        // Marks that a caller has set the state, so a later Awake won't clear it.
        hasUpdated = true;
        if (versionInfo == null)
        {
            versionText.enabled = false;
            return;
        }

        versionText.enabled = true;
        // A missing primary product leaves the label enabled but empty.
        versionText.text = versionInfo.GetValueOrDefault(primaryProduct, "");

        // A "*" entry includes every product, whatever other names are listed.
        var includeAll = tooltipIncludedProducts.Contains("*");
        var includeEnv = !string.IsNullOrEmpty(envString);
        var versionInfoEnum = versionInfo.AsEnumerable();
        // The companion is appended with an empty value when missing, so its line can still appear
        // with Application.version; it still has to pass the inclusion filter.
        if (!string.IsNullOrEmpty(overrideCompanionProduct) && !versionInfo.ContainsKey(overrideCompanionProduct))
        {
            versionInfoEnum = versionInfoEnum.Append(new KeyValuePair<string, string>(overrideCompanionProduct, ""));
        }
        // Example: format "{0} {1}", primary P at 2.1 with environment dev gives the line "P 2.1
        // (dev)"; lines follow the dictionary's enumeration order, with an appended companion
        // last.
        tooltip.SetText(string.Join("<br>", versionInfoEnum
            .Where(kv => includeAll || tooltipIncludedProducts.Contains(kv.Key))
            .Select(kv => kv.Key == overrideCompanionProduct ? new KeyValuePair<string, string>(kv.Key, Application.version) : kv)
            .Select(kv => includeEnv && kv.Key == primaryProduct ? new KeyValuePair<string, string>(kv.Key, kv.Value + " (" + envString + ")") : kv)
            .Select(kv => string.Format(versionFormatString, kv.Key, kv.Value))));
    }

    private void Awake()
    {
        // Awake runs only on first activation, which can come after a caller already pushed data;
        // the flag keeps that data from being cleared.
        if (!hasUpdated)
        {
            ClearVersionInfo();
        }
    }
}
}
