namespace App.Services;

/// <summary>
/// Marks a store whose settings notify their changes.
/// </summary>
public interface INotifyRuleChanged {
}
