/*
 * A Button subclass that adds no behaviour of its own.
 */
using Xamarin.Forms;

public class CustomButton: Button
{
    public CustomButton()
    {

    }
}
