namespace PelviFen.Shared.DTOs;

public class CreateOrderDto
{
    public int PackageId { get; set; }
    public List<int> PhotoIds { get; set; } = new();
}

public class CreatePaymentDto
{
    public int OrderId { get; set; }
}

public class LoginDto
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
