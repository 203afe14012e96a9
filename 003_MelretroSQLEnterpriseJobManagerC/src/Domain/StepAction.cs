/*
 * Step completion actions numbered 1 to 4; zero has no member.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public enum StepAction
    {
        QuitWithSuccess = 1,
        QuitWithFailure = 2,
        GoToNextStep = 3,
        GoToStep = 4
    }
}
