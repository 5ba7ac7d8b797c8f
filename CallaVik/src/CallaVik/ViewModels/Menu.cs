using Xamarin.Forms.Shapes;

namespace CallaVik.ViewModels
{
    /// <summary>
    /// One entry of the side menu; MainPage navigates by Id.
    /// </summary>
    public class Menu
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Geometry Icon { get; set; }
    }
}
