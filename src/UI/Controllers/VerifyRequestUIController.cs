/*
 * Drives the form for sending a verification request about a user. Setup fills the heading from a
 * template, preselects the interaction in the dropdown and clears the message;
 * UpdateInteractionOptions replaces the dropdown choices. SubmitRequest runs a coroutine that puts
 * the submit button into its loading state, hands the user, selected interaction text and message
 * to VerifyDataController, waits until its status is set, and closes the root panel only on
 * success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Elrelio.Client.Data.Shared;
using Elrelio.Client.Services.Controllers;
using Elrelio.Client.UI.Components;
using Elrelio.Client.UI.Components.Toasts;
using Elrelio.Client.Utility;

namespace Elrelio.Client.UI.Controllers
{
public class VerifyRequestUIController : MonoBehaviour
{
    [SerializeField]
    private VerifyDataController dataController;
    
    [SerializeField]
    private PopupPanel rootPanel;
    
    [SerializeField]
    private TMP_Text headingUser;
    
    [SerializeField]
    private TMP_Dropdown interactionDropdown;
    
    [SerializeField]
    private TMP_InputField messageInput;

    [SerializeField]
    private LoadingButton submitButton;
    
    private string headingUserTemplate;
    private TinyUserConfidence user;

    public void Setup(TinyUserConfidence user, string interaction)
    {
        this.user = user;
        
        // The heading's original text is captured on the first Setup only, so later calls still
        // find the {NAME} placeholder after it has been replaced.
        if (headingUserTemplate == null)
        {
            headingUserTemplate = headingUser.text;
        }
        
        // Falls back to the email address when the name is null, empty or whitespace.
        var userName = !string.IsNullOrWhiteSpace(user.Name) ? user.Name : user.EmailAddress;

        headingUser.text = headingUserTemplate.Replace("{NAME}", userName);

        // FindIndex returns -1 when no option matches (case is ignored), and Max turns that into
        // 0, the first option. Example: options Call, Meet with interaction "meet" selects 1;
        // "Email" selects 0.
        interactionDropdown.value =
            Mathf.Max(
                interactionDropdown.options.FindIndex(o =>
                    o.text.Equals(interaction, StringComparison.OrdinalIgnoreCase)),
                0);

        messageInput.text = "";
    }

    public void UpdateInteractionOptions(string[] options)
    {
        if (options != null && options.Length > 0)
        {
            interactionDropdown.options = options.Select(o => new TMP_Dropdown.OptionData(o)).ToList();
        }
        else
        {
            // A null or empty array leaves the dropdown with no options.
            interactionDropdown.options = new List<TMP_Dropdown.OptionData>();
        }
    }

    public void SubmitRequest()
    {
        StartCoroutine(SubmitRequestCrt());
    }

    private IEnumerator SubmitRequestCrt()
    {
        submitButton.SetLoading(true);
        
        // Requires at least one dropdown option, since the selected option's text is read by
        // index.
        var status = dataController.SubmitRequest(user, interactionDropdown.options[interactionDropdown.value].text,
            messageInput.text);
        // Polls once a frame until the returned status holds a value, true or false.
        yield return new WaitUntil(() => status.Value.HasValue);
        submitButton.SetLoading(false);
        
        // On false the panel stays open and the inputs keep their values.
        if (status.Value == true)
        {
            rootPanel.Animate(false);
        }
    }
}
}
