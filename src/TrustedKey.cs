/// <summary>
/// Holds an RSA public key as XML with modulus and exponent elements. UpdateGame passes it to the
/// PatchEngine constructor together with the patch URL and the install root.
/// </summary>
internal static class TrustedKey
{
    internal const string Xml = "<RSAKeyValue><Modulus>muemNHZlLwXbITqsungMiHLcQF5bxMi2C9zSrU1yBNy6oib8BeO9zP1GbMj/7mVUrQcqNnV6VJ7b0oryIKHgJL/O/vePi5q7SrznPJssVKHKm+T+yGuSlU0sWT+8asqVFay7D+7T8dHVX4TU0YtsAFpI9kVAPMKj9pyEVjPGVEWbQzqg5DPoKA59bU5lVgLnz+PxvgxVoMZw9r1fsCFDp4piL1KXI6mIKLCIYaBDar6twpKaCUbkBW5EBPOthLPdbkvC5CpMwzSUTvyuuhAIG4WHF3VrOR19SImNDqqVV1tBzvKAaqA6Pe+B7NFayoRDgfEX1AoqjwO8a3iC6wSznveLXU8MyGa855M+oDbTMk6hXLXzAst0MLdPhIQbqrfBzWlvCQn5mmuBhhe3mRDDr6NmV5cmXz3+3y271nARt4r3BmsIwuyo5nauhCfaE/LENm9mDBSFYFv5zlbrentzEEfiDIyynSENvYp2kQ+lLp8mUqx54jFYav7ieuUQIQj9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
