using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CyneNex.Sources
{
	enum UserAuthResult
	{
		BadConnection,
		IncorrectSessid,
		NotActivated,
		PurchasedAccount,
		IncorrectData,
		Successful
	}

	enum UserDataResult
	{
		BadConnection,
		IncorrectSessid,
		Successful
	}
}
