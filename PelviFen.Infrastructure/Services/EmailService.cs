using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using PelviFen.Core.Entities;
using PelviFen.Core.Interfaces;

namespace PelviFen.Infrastructure.Services;

/// <summary>
/// Sends mail over SMTP, settings Smtp:Host, Smtp:Port and Smtp:From.
/// </summary>
public class EmailService : IEmailService
{
    private readonly IConfiguration _configuration;

    public EmailService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task SendEventGoLiveAsync(IEnumerable<string> emails, Event eventInfo)
    {
        using var client = new SmtpClient(_configuration["Smtp:Host"], int.Parse(_configuration["Smtp:Port"] ?? "25"));
        foreach (var email in emails)
        {
            using var message = new MailMessage(_configuration["Smtp:From"]!, email,
                $"{eventInfo.Name} is now live",
                $"The photos of {eventInfo.Name} are on sale: {eventInfo.ApprovedPhotos} photos are waiting for you.");
            await client.SendMailAsync(message);
        }
    }
}
