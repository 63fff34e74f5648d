/*
 * Per-run option; OptOutServiceFinishMessageOnSuccess suppresses the finish status after an
 * error-free run.
 */
namespace PELNERIX.Hosting;

public class ServiceContextConfiguration
{
    public bool OptOutServiceFinishMessageOnSuccess { get; set; }
}
