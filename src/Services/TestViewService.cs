/*
 * Finds tests in the Visual Studio solution's code model, caches them by full name, and moves the
 * editor to a chosen one. A class counts as a fixture when it or a class base carries an attribute
 * named TestFixture. A method counts as a test when it carries an attribute named Test. Each match
 * goes through OnFoundTest or OnFoundTestFixture, which store it in the cache before raising the
 * matching event. FindTests clears the cache and scans on a new thread. GoToTest reads the cache
 * and, on a miss, scans synchronously on the caller's thread before retrying. The cache is a
 * synchronized Hashtable because the scanning thread writes to it while other callers read it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;

using EnvDTE;

using TortaTec.EnvDte;
using Thread = System.Threading.Thread;

namespace TestDriven.Services
{
	public class TestViewService : Component
	{
		public delegate void FindTestsEventHandler(object source, FindTestsEventArgs args);

		/// <summary>
		/// Synchronized accessors lock on the instance, so handlers added or removed from different
		/// threads don't overwrite each other's changes to the delegate field.
		/// </summary>
		public event FindTestsEventHandler FoundTest
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _foundTest += value; }

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _foundTest -= value; }
		}
    
		private FindTestsEventHandler _foundTest;

		
		public event FindTestsEventHandler FoundTestFixture
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _foundTestFixture += value; }

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _foundTestFixture -= value; }
		}

		private FindTestsEventHandler _foundTestFixture;

		/// <summary>
		/// Keys are full names taken from CodeClass.FullName or CodeFunction.FullName. A later
		/// entry with the same name replaces the earlier one.
		/// </summary>
		private IDictionary _testCache = Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// On a miss, the rescan runs on this thread and raises FoundTest and FoundTestFixture for
		/// every match. If the path is still absent afterwards, nothing happens.
		/// </summary>
		public void GoToTest(string testPath)
		{
			FindTestsEventArgs args = FindTestInCache(testPath);

			if (args != null)
			{
				TryToShow(args);
			} 
			else 
			{
				// GetService resolves through the component's site, so this needs the component
				// sited in a container that supplies DTE.
				DTE dte = (DTE) GetService(typeof(DTE));
				Solution solution = dte.Solution;
			
				TestFinder testFinder = new TestFinder(this, solution);
				testFinder.Run();
			
				args = FindTestInCache(testPath);

				if (args != null)
				{
					TryToShow(args);
				}
			}
		}

		private class GoToTestListener
		{
			private TestViewService _testViewService;
			private string _testPath;
			public GoToTestListener(TestViewService testViewService, string testPath)
			{
				_testViewService = testViewService;
				_testPath = testPath;
			}

			public void TestViewService_FoundTest(object source, FindTestsEventArgs args)
			{
				if (args.TestPath == _testPath)
				{
					_testViewService.TryToShow(args);
				}
			}

			public void TestViewService_FoundTestFixture(object source, FindTestsEventArgs args)
			{
				if (args.TestPath == _testPath)
				{
					_testViewService.TryToShow(args);
				}
			}
		}

		/// <summary>
		/// Prefers Test over TestFixture when both are set. Args built with only a path have
		/// neither and cause the exception. The caret moves to the element's start point without
		/// extending the selection, because the second argument is false.
		/// </summary>
		public void TryToShow(FindTestsEventArgs args)
		{
			CodeElement codeElement;

			if (args.Test != null)
				codeElement = (CodeElement)args.Test;			
			else if (args.TestFixture != null)
				codeElement = (CodeElement)args.TestFixture;
			else
				throw new ApplicationException("Test and TestFixture not defined in args");

			ProjectItem projectItem = codeElement.ProjectItem;
			projectItem.Open(EnvDTE.Constants.vsViewKindCode);
			Document doc = projectItem.Document;
			doc.Activate();
			TextDocument textDoc = (TextDocument)doc.Object("TextDocument");
			textDoc.Selection.MoveToPoint(codeElement.StartPoint, false);
		}

		/// <summary>
		/// The two-argument constructors set exactly one of Test or TestFixture and leave the other
		/// null.
		/// </summary>
		public class FindTestsEventArgs : EventArgs
		{
			public FindTestsEventArgs(string testPath, CodeFunction test)
				: this(testPath)
			{
				_test = test;
			}
			
			public FindTestsEventArgs(string testPath, CodeClass testFixture)
				: this(testPath)
			{
				_testFixture = testFixture;
			}

			public FindTestsEventArgs(string testPath)
			{
				 _testPath = testPath;
			}
			

			public string TestPath
			{
				get { return _testPath; }
			}
			
			public CodeFunction Test
			{
				get { return _test; }
			}

			public CodeClass TestFixture
			{
				get { return _testFixture; }
			}

			private CodeFunction _test;
			private CodeClass _testFixture;
			private string _testPath;
		}

		/// <summary>
		/// Wraps a scan in a parameterless Run so it can serve as a ThreadStart for FindTests.
		/// </summary>
		private class TestFinder
		{
			private TestViewService _testViewService;
			private Solution _solution;

			public TestFinder(TestViewService testViewService, Solution solution)
			{
				_testViewService = testViewService;
				_solution = solution;
			}

			public void Run()
			{
				FindTestsVisitor visitor = new FindTestsVisitor(_testViewService);
				CodeElementWalker.Walk(visitor, _solution);
			}
		}

		/// <summary>
		/// Returns as soon as the thread starts. The cache fills as the scan goes, so lookups made
		/// meanwhile may miss. Events are raised on the scanning thread, so handlers that touch UI
		/// must marshal back themselves.
		/// </summary>
		public void FindTests()
		{
			_testCache.Clear();
			
			DTE dte = (DTE) GetService(typeof(DTE));
			Solution solution = dte.Solution;

			TestFinder testFinder = new TestFinder(this, solution);
			
			Thread t = new Thread(new ThreadStart(testFinder.Run));
			t.Start();
		}

		/// <summary>
		/// The bool returned to the walker is true for projects, items, namespaces and exceptions,
		/// false for interfaces, and the match result for classes and functions.
		/// </summary>
		private class FindTestsVisitor : ICodeElementVisitor
		{
			private TestViewService _testViewService;

			public FindTestsVisitor(TestViewService testViewService)
			{
				_testViewService = testViewService;
			}

			public bool Visit(Project project)
			{
				return true;
			}

			public bool Visit(ProjectItem projectItem)
			{
				return true;
			}

			public bool Visit(CodeNamespace codeNamespace)
			{
				return true;
			}

			public bool Visit(CodeClass codeClass)
			{
				bool result = isTestFixture(codeClass);
				
				if (result)
				{
					string testFullName = codeClass.FullName;
					_testViewService.OnFoundTestFixture(new FindTestsEventArgs(testFullName, codeClass));
				}
				
				return result;

			}

			/// <summary>
			/// Recurses through base elements that are CodeClass and skips any other kind. For
			/// example, if class B derives from A and A has TestFixture, B is reported too, under
			/// B's own full name.
			/// </summary>
			private bool isTestFixture(CodeClass codeClass)
			{
				foreach (CodeAttribute codeAttr in codeClass.Attributes)
				{
					if (codeAttr.Name == "TestFixture")
					{
						return true;
					}
				}

				if (codeClass.Bases != null)
				{
					foreach (CodeElement codeElement in codeClass.Bases)
					{
						if (codeElement is CodeClass)
						{
							CodeClass codeBase = (CodeClass) codeElement;
							
							if (isTestFixture(codeBase))
							{
								return true;
							}
						}
					}
				}

				return false;
			}

			public bool Visit(CodeInterface codeInterface)
			{
				return false;
			}

			/// <summary>
			/// The loop does not stop at the first match. Any attribute whose Name is exactly
			/// "Test" marks the function.
			/// </summary>
			public bool Visit(CodeFunction codeFunction)
			{
				bool result = false;

				foreach (CodeAttribute codeAttr in codeFunction.Attributes)
				{
					if (codeAttr.Name == "Test")
					{
						result = true;
					} 
				}

				if (result)
				{
					string testFullName = codeFunction.FullName;
					_testViewService.OnFoundTest(new FindTestsEventArgs(testFullName, codeFunction));
				}

				return result;
			}

			public bool Visit(Exception e)
			{
				return true;
			}
		}

		/// <summary>
		/// Caches before raising the event, so a handler can already find this entry through
		/// FindTestInCache.
		/// </summary>
		protected void OnFoundTest(FindTestsEventArgs args)
		{
			_testCache[args.TestPath] = args;
			
			if (_foundTest != null)
				_foundTest(this, args);
		}

		protected void OnFoundTestFixture(FindTestsEventArgs args)
		{
			_testCache[args.TestPath] = args;
			
			if (_foundTestFixture != null)
				_foundTestFixture(this, args);
		}

		/// <summary>
		/// Returns null for a path that has not been cached.
		/// </summary>
		public FindTestsEventArgs FindTestInCache(string testPath)
		{
			return (FindTestsEventArgs) _testCache[testPath];
		}
	}
}
