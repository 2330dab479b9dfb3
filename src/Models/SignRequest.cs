namespace EImzaClient.Models;

/// <summary>
/// Sunucuda imza bekleyen bir istek.
/// </summary>
public class SignRequest
{
    public string RequestId { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
