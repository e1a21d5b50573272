using System.Windows;

namespace EyefinityPro
{
}
