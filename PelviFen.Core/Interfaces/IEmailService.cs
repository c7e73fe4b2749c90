using PelviFen.Core.Entities;

namespace PelviFen.Core.Interfaces;

public interface IEmailService
{
    Task SendEventGoLiveAsync(IEnumerable<string> emails, Event eventInfo);
}
