/*
 * Callback contract for reporting transaction results, finish messages, title lookups and inquiry
 * requests with their source IP.
 */
namespace PosInterface
{
	public interface ITransactionDoneHandler
	{
		void OnTransactionDone(TransactionResult result);

		void OnFinish(string message);

		PosInquiryTitleResponseModel OnTitleRequest();

		void OnPosInquiryRequest(string data, string ip);
	}
}
