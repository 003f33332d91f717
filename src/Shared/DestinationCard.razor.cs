/*
 * Code-behind for a Blazor card showing one destination's settings. The parent supplies the
 * destination model, the alias-picker state and the fetch status as parameters, and the card
 * reports user actions back through callbacks. Its only own logic checks which available aliases
 * the destination already holds.
 */
using Microsoft.AspNetCore.Components;

namespace service.Shared;

public partial class DestinationCard : ComponentBase
{
    [Parameter, EditorRequired] public DestinationFormModel Dest { get; set; } = null!;
    [Parameter] public bool PickerOpen { get; set; }
    [Parameter] public bool FetchingAliases { get; set; }
    [Parameter] public string? AliasFetchError { get; set; }
    [Parameter] public List<GroupAlias>? AvailableAliases { get; set; }
    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnTestApiKey { get; set; }
    [Parameter] public EventCallback OnAddAlias { get; set; }
    [Parameter] public EventCallback<int> OnRemoveAlias { get; set; }
    [Parameter] public EventCallback OnOpenPicker { get; set; }
    [Parameter] public EventCallback OnClosePicker { get; set; }
    [Parameter] public EventCallback<GroupAlias> OnTogglePickedAlias { get; set; }
    /// <summary>
    /// Optional detail line about the "send everything" checkbox's behaviour for this
    /// destination, rendered muted beneath the checkbox.
    /// </summary>
    [Parameter] public string SendEverythingDetail { get; set; } = "";

    /// <summary>
    /// Matches on guid alone by scanning the destination's alias list, so an empty list yields
    /// false for every available alias.
    /// </summary>
    private bool IsAliasPicked(GroupAlias avail)
        => Dest.GroupAliases.Any(a => a.Guid == avail.guid);
}
