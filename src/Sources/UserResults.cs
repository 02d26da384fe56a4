/*
 * Result codes for user authentication and for fetching user data.
 */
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
