# Builds the bootstrap around a package made of the stand-in application in stubs/.
B = build
MCS = mcs -sdk:4.8 -nologo

.PHONY: build test clean
build: $(B)/SierraGameCompiler.Bootstrap.exe

$(B)/payload/SierraGameCompiler.exe: stubs/SierraGameCompiler.cs
	mkdir -p $(B)/payload
	$(MCS) -out:$@ $<

# Every file of the payload folder is packed without directory entries and listed in the inventory
# with its size and hash; both files are made anew together so they always agree.
$(B)/desktop-payload.zip: $(B)/payload/SierraGameCompiler.exe
	rm -f $@ $(B)/desktop-inventory.json
	cd $(B)/payload && zip -q -r -D -X ../desktop-payload.zip .
	cd $(B)/payload && find . -type f | sort | sed 's|^\./||' | while read -r f; do \
	  printf '%s{"path":"%s","bytes":%s,"sha256":"%s"}' "$${sep}" "$$f" "$$(stat -c %s "$$f")" "$$(sha256sum "$$f" | cut -d' ' -f1)"; sep=,; \
	done | sed 's/^/[/; s/$$/]/' > ../desktop-inventory.json

# The values in src/ describe the full product's package; the built copy carries those of the package
# it embeds.
$(B)/SierraGameCompiler.Bootstrap.exe: src/SierraGameCompiler.Bootstrap.cs $(B)/desktop-payload.zip
	sed -e 's/ArchiveSha256 = "[0-9a-f]*"/ArchiveSha256 = "'"$$(sha256sum $(B)/desktop-payload.zip | cut -d' ' -f1)"'"/' \
	    -e 's/InventorySha256 = "[0-9a-f]*"/InventorySha256 = "'"$$(sha256sum $(B)/desktop-inventory.json | cut -d' ' -f1)"'"/' \
	    -e 's/ArchiveBytes = [0-9]*L/ArchiveBytes = '"$$(stat -c %s $(B)/desktop-payload.zip)"'L/' $< > $(B)/SierraGameCompiler.Bootstrap.cs
	$(MCS) -r:System.IO.Compression -r:System.Web.Extensions -r:System.Windows.Forms \
	  -resource:$(B)/desktop-inventory.json,desktop-inventory.json -resource:$(B)/desktop-payload.zip,desktop-payload.zip \
	  -out:$@ $(B)/SierraGameCompiler.Bootstrap.cs

test: build
	bash tests/run.sh

clean:
	rm -rf $(B)
