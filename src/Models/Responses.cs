namespace LicenseSystem.Core.Models
{
    /// <summary>
    /// What every reply of the v3 API carries: the JSON keys "success" and "message".
    /// </summary>
    public class ApiResponse
    {
        public bool   Success { get; set; }
        public string Message { get; set; }
    }

    public class AuthenticateResponse : ApiResponse { }

    public class ValidateResponse : ApiResponse { }

    public class CheckVersionResponse : ApiResponse { }

    public class EmailAuthResponse : ApiResponse { }
}
