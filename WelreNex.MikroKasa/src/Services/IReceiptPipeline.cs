/*
 * IReceiptService issues a revenue for a subject, with options defaulting to null. Two step
 * interfaces, before rendering and after issuing, each take a ReceiptIssueContext and return a
 * ReceiptStepResult.
 */
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    public interface IReceiptService
    {
        IssueResult Issue(SubjectContext subject, Revenue revenue, IssueOptions options = null);
    }

    public interface IReceiptBeforeRenderStep
    {
        ReceiptStepResult BeforeRender(ReceiptIssueContext context);
    }

    public interface IReceiptAfterIssueStep
    {
        ReceiptStepResult AfterIssue(ReceiptIssueContext context);
    }

    public enum IssueStatus
    {
        Issued,
        Cancelled,
        Failed
    }
}
