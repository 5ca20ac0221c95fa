# TrayDock: build, test and run under Mono on X with the stand-ins in stubs/.
OUT   := out
STUBS := stubs/out

.PHONY: all build stubs test run clean
all: build

build: stubs
	dotnet build -nologo -v q -c Release -o $(OUT) TrayDock.csproj

# --- user32 / kernel32 / advapi32 stand-ins ---
stubs: $(STUBS)/libuser32.so $(STUBS)/libkernel32.so $(STUBS)/libadvapi32.so stubs/bin/explorer.exe stubs/bin/regedit.exe stubs/bin/chrome.exe $(STUBS)/UIAutomationTypes.dll $(STUBS)/UIAutomationClient.dll
$(STUBS)/libuser32.so: stubs/user32.c
	@mkdir -p $(STUBS)
	gcc -O2 -shared -fPIC -o $@ $< -lX11 -lXRes -lpthread
$(STUBS)/libkernel32.so: stubs/kernel32.c
	@mkdir -p $(STUBS)
	gcc -O2 -shared -fPIC -o $@ $<
$(STUBS)/libadvapi32.so: stubs/advapi32.c
	@mkdir -p $(STUBS)
	gcc -O2 -shared -fPIC -o $@ $<

# --- Explorer / regedit / Chrome / wscript / UI Automation stand-ins ---
stubs/bin/explorer.exe: stubs/explorer.c
	@mkdir -p stubs/bin
	gcc -O2 -o $@ $< -lX11
stubs/bin/regedit.exe: stubs/explorer.c
	gcc -O2 -DAPP='"regedit"' -o $@ $< -lX11
stubs/bin/chrome.exe: stubs/explorer.c
	gcc -O2 -DAPP='"chrome"' -o $@ $< -lX11
$(STUBS)/UIAutomationTypes.dll: stubs/uia/UIAutomationTypes.cs
	@mkdir -p $(STUBS)
	mcs -nologo -target:library -out:$@ $<
$(STUBS)/UIAutomationClient.dll: stubs/uia/UIAutomationClient.cs $(STUBS)/UIAutomationTypes.dll
	mcs -nologo -target:library -r:$(STUBS)/UIAutomationTypes.dll -out:$@ $<

# --- tests ---
XUNIT := $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
test: build
	dotnet build -nologo -v q -c Release -o tests/out tests/TrayDock.Tests/TrayDock.Tests.csproj
	xvfb-run -a ./stubs/env.sh mono $(XUNIT) tests/out/TrayDock.Tests.dll $(XUNIT_ARGS)

# --- start: the panel with every stand-in (ARGS="--about" etc.) ---
run: build
	./stubs/env.sh ./stubs/run.sh $(ARGS)

clean:
	rm -rf $(OUT) $(STUBS) obj bin tests/out tests/TrayDock.Tests/obj tests/TrayDock.Tests/bin
