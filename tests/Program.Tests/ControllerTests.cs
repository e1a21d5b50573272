/*
 * Tests the view model the controller builds, the command wrapper, and the state of the display
 * library's entry points before it is loaded. The helper gives each test a two by two grid with
 * one display placed in it and selected, and the test cases check how choosing a layout changes
 * that state.
 */
using System.Collections.Generic;
using EyefinityPro;
using Xunit;

namespace Program.Tests
{
    public class ControllerTests
    {
        // Made as MainWindow makes it; Initialize reaches WPF and is left out.
        private static MainViewModel NewMainViewModel(EyefinityPage page)
        {
            // Uses the controller's view model so that the commands are bound to the controller's
            // real actions.
            MainViewModel vm = new EyefinityProVMController().MainVM;
            vm.CurrentPage = page;
            vm.Grid = new XY(2, 2);
            vm.SelectedDisplay = new DisplayViewModel();
            vm.SLSDisplaysList.Add(vm.SelectedDisplay);
            return vm;
        }

        [Fact]
        public void ChoosingALayoutOnStep1SetsTheGridAndEmptiesItsCells()
        {
            MainViewModel vm = NewMainViewModel(EyefinityPage.Step1);
            List<string> raised = new List<string>();
            vm.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            // On Step1, choosing a three by one layout takes the new grid, empties the cells and
            // clears the selection, and raises change notices for Grid and SLSDisplaysList.
            vm.SelectSLSGrid_Command.Execute(new XY(3, 1));

            Assert.Equal(new XY(3, 1), vm.Grid);
            Assert.Empty(vm.SLSDisplaysList);
            Assert.Null(vm.SelectedDisplay);
            Assert.Contains("Grid", raised);
            Assert.Contains("SLSDisplaysList", raised);
        }

        [Fact]
        public void ChoosingALayoutOnAnotherPageChangesNothing()
        {
            MainViewModel vm = NewMainViewModel(EyefinityPage.Step2);

            // On Step2 the same command leaves the grid, the placed display and the selection as
            // they were.
            vm.SelectSLSGrid_Command.Execute(new XY(3, 1));

            Assert.Equal(new XY(2, 2), vm.Grid);
            Assert.Single(vm.SLSDisplaysList);
            Assert.NotNull(vm.SelectedDisplay);
        }

        [Fact]
        public void ACommandOnAValueTypeTakesANullParameterWithoutError()
        {
            int runs = 0;
            // With an int parameter, CanExecute(null) is still true and Execute(null) raises
            // nothing. The action runs only for the real int, so the count ends at one.
            RelayCommand<int> command = new RelayCommand<int>(o => runs++);

            Assert.True(command.CanExecute(null));
            command.Execute(null);
            command.Execute(2);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void WithoutTheDisplayLibraryItsEntryPointsAreNull()
        {
            // InitADL then fails, no grid is found, and startup shows the error page.
            Assert.Null(EyefinityPro.ADL.ADL.ADL_Main_Control_Create);
            // Both entry points are read before any library has been loaded.
            Assert.Null(EyefinityPro.ADL.ADL.ADL_Display_SLSMapConfig_Create);
        }
    }
}
