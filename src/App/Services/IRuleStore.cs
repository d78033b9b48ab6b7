namespace App.Services;

/// <summary>
/// Marks a keeper of firewall rules; the category of its logger.
/// </summary>
public interface IRuleStore {
}
