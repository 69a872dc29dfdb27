/*
 * Endpoint class whose Post writes its route pattern and the received id and search values to the
 * console.
 */
namespace CALVATIA.IO.Web
{
    public class Users : ApiBase
    {
        public void Post(string id, [DirectoryPath] string search)
        {
            System.Console.WriteLine("api/users/:id/search");
            System.Console.WriteLine($"api/users/{id}/{search}");
        }
    }
}
