namespace RenveTor.Agent.Shadow;

/// <summary>
/// Container pour les credentials d'un supervisor Shadow.
///
/// SÉCURITÉ :
///   - Le password ne doit vivre que le temps du lancement : appeler Clear()
///     ensuite pour le remplacer par une chaîne vide.
///   - IsEmpty est vrai si le username ou le password manque.
/// </summary>
internal sealed class ShadowCredentials
{
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";
    private string _password = "";
    public string Password
    {
        get => _password;
        // Null is stored as an empty string, so IsEmpty and Clear never see a null password.
        set => _password = value ?? "";
    }
    /// <summary>
    /// Domain is not checked, so credentials with an empty domain still count as complete.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(_password);

    public void Clear()
    {
        if (_password.Length > 0)
        {
            _password = new string('\0', _password.Length);
            _password = "";
        }
    }
}
